namespace RenreZa.Tallanex;

public partial class ClassTallanex
{
}
