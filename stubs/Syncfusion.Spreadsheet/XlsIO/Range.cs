// 替身（stand-in）：代替 Syncfusion.XlsIO 的 IRange，只有调用方用到的成员，背后是 ClosedXML 的单元格区域。
// 行列号从 1 起；空区域（空表的 UsedRange）行列号为 0。并非厂商实现。
using System;
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    public interface IRange
    {
        IRange this[string address] { get; }
        IRange this[int row, int column] { get; }
        IRange this[int row, int column, int lastRow, int lastColumn] { get; }
        int Row { get; }
        int Column { get; }
        int LastRow { get; }
        int LastColumn { get; }
        /// <summary>左上单元格显示的文本；赋值即写入文本。</summary>
        string Text { get; set; }
        bool IsMerged { get; }
        /// <summary>左上单元格所在的合并区域；未合并时为 null。</summary>
        IRange MergeArea { get; }
        IRange CopyTo(IRange destination);
    }

    internal sealed class ClosedXmlRange : IRange
    {
        internal ClosedXmlRange(IXLWorksheet sheet, int row, int column, int lastRow, int lastColumn)
        {
            Sheet = sheet;
            Row = row;
            Column = column;
            LastRow = lastRow;
            LastColumn = lastColumn;
        }

        internal ClosedXmlRange(IXLWorksheet sheet, IXLRange range)
            : this(sheet, range.FirstRow().RowNumber(), range.FirstColumn().ColumnNumber(), range.LastRow().RowNumber(), range.LastColumn().ColumnNumber())
        {
        }

        internal IXLWorksheet Sheet { get; }

        public int Row { get; }
        public int Column { get; }
        public int LastRow { get; }
        public int LastColumn { get; }

        public IRange this[string address] => new ClosedXmlRange(Sheet, Sheet.Range(address));

        public IRange this[int row, int column] => new ClosedXmlRange(Sheet, row, column, row, column);

        public IRange this[int row, int column, int lastRow, int lastColumn] =>
            new ClosedXmlRange(Sheet, row, column, lastRow, lastColumn);

        private IXLCell TopLeft => Sheet.Cell(Row, Column);

        public string Text
        {
            get => Row > 0 ? SafeText(TopLeft) : string.Empty;
            set => TopLeft.Value = value;
        }

        public bool IsMerged => Row > 0 && TopLeft.IsMerged();

        public IRange MergeArea
        {
            get
            {
                var merged = Row > 0 ? TopLeft.MergedRange() : null;
                return merged == null ? null : new ClosedXmlRange(Sheet, merged);
            }
        }

        /// <summary>连同格式与合并区域复制到 destination 的左上单元格处（可跨工作簿）。</summary>
        public IRange CopyTo(IRange destination)
        {
            var target = (ClosedXmlRange)destination;
            if (Row <= 0)
            {
                return destination;
            }
            Sheet.Range(Row, Column, LastRow, LastColumn).CopyTo(target.Sheet.Cell(target.Row, target.Column));
            return new ClosedXmlRange(target.Sheet, target.Row, target.Column,
                target.Row + LastRow - Row, target.Column + LastColumn - Column);
        }

        // 公式求值失败（如 ClosedXML 不支持的函数）时退回文件里缓存的结果。
        internal static XLCellValue SafeValue(IXLCell cell)
        {
            try
            {
                return cell.Value;
            }
            catch (Exception)
            {
                return cell.CachedValue;
            }
        }

        /// <summary>整数值写成 JSON 整数（1 而非 1.0），其余照原样。</summary>
        internal static Newtonsoft.Json.Linq.JValue NumberToken(double number) =>
            number == Math.Floor(number) && Math.Abs(number) < 1e15
                ? new Newtonsoft.Json.Linq.JValue((long)number)
                : new Newtonsoft.Json.Linq.JValue(number);

        internal static string SafeText(IXLCell cell)
        {
            try
            {
                return cell.GetFormattedString();
            }
            catch (Exception)
            {
                return cell.CachedValue.ToString();
            }
        }
    }
}
