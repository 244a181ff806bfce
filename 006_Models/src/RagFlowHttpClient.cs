/*
 * Wraps a set of RAGFlow REST endpoints around one HttpClient that the constructor configures with
 * a bearer key and default headers. Each method builds its URL from the trimmed base URL, sends a
 * single request and returns either a success flag or the raw response body string, which the
 * caller must parse. Exceptions thrown while sending are caught inside each method and turned into
 * null, false or a null tuple, so callers must check results instead of catching. Dispose releases
 * the client; after that, requests fail and land in those same catch paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RagFlowSdk.Net.Models;

namespace RagFlowSdk.Net;

/// <summary>
/// A direct HTTP client for RAGFlow API calls.
/// </summary>
public class RagFlowHttpClient : IDisposable
{
    /// <summary>
    /// Owned by this instance and released in Dispose; the headers set in the constructor are sent
    /// with every request made through it.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _apiKey;

    public RagFlowHttpClient(string baseUrl, string apiKey)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _apiKey = apiKey;
        _httpClient = new HttpClient();
        // The bearer key goes on every request, including the health check.
        _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
        _httpClient.DefaultRequestHeaders.Add("Accept", "*/*");
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "RagFlowSdk.Net/1.0.0");
        _httpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");
        _httpClient.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
    }

    /// <summary>
    /// Uploads one or more files to a specific dataset.
    /// </summary>
    public async Task<(HttpResponseMessage? Response, string? Content)> UploadFilesAsync(IEnumerable<string> filePaths, string datasetId, CancellationToken cancellationToken = default)
    {
        var url = $"{_baseUrl}/api/v1/datasets/{datasetId}/documents";
        var multipartContent = new MultipartFormDataContent();
        var filesAddedToRequest = 0;
        // Paths that do not exist are skipped without any message; the counter records how many
        // parts were actually added.
        foreach (var filePath in filePaths)
        {
            if (File.Exists(filePath))
            {
                // Each file is read fully into memory before the request is sent.
                var fileBytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
                var fileContent = new ByteArrayContent(fileBytes);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                var filename = ProcessFileName(filePath);
                // Every part uses the field name "file", so several files become repeated parts
                // with the same name. Setting FileNameStar as well carries non-ASCII names in the
                // encoded filename* parameter.
                fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
                {
                    Name = "file",
                    FileName = filename,
                    FileNameStar = filename
                };
                multipartContent.Add(fileContent);
                filesAddedToRequest++;
            }
        }
        // No request is sent when nothing was added. The result is a null response with a message,
        // which differs from a transport failure that returns (null, null).
        if (filesAddedToRequest == 0)
        {
            return (null, "No valid files to upload.");
        }
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(url)) { Content = multipartContent };
        try
        {
            // A non-success status is not treated as an error here; the response and its body are
            // both returned for the caller to inspect.
            var httpResponse = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
            return (httpResponse, responseContent);
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Parses documents to extract chunks.
    /// </summary>
    public async Task<bool> ParseDocumentsAsync(string datasetId, IEnumerable<string> documentIds, CancellationToken cancellationToken = default)
    {
        try
        {
            var url = $"{_baseUrl}/api/v1/datasets/{datasetId}/chunks";
            // Sends the body {"document_ids":[...]}. StopParsingDocumentsAsync sends the same body
            // to the same URL, and only the HTTP method differs (POST here, DELETE there).
            var content = new StringContent(JsonSerializer.Serialize(new
            {
                document_ids = documentIds.ToList()
            }), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content, cancellationToken);
            // Only the status is reported and the response body is discarded.
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Stops parsing documents.
    /// </summary>
    public async Task<bool> StopParsingDocumentsAsync(string datasetId, IEnumerable<string> documentIds, CancellationToken cancellationToken = default)
    {
        try
        {
            var url = $"{_baseUrl}/api/v1/datasets/{datasetId}/chunks";
            var content = new StringContent(JsonSerializer.Serialize(new
            {
                document_ids = documentIds.ToList()
            }), Encoding.UTF8, "application/json");
            // A request message is built by hand because HttpClient.DeleteAsync has no overload
            // that takes a body.
            var request = new HttpRequestMessage(HttpMethod.Delete, url) { Content = content };
            var response = await _httpClient.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Lists documents in a specific dataset.
    /// </summary>
    public async Task<string?> ListDocumentsAsync(string datasetId, int page = 1, int pageSize = 30, string orderBy = "create_time", bool desc = true, string? keywords = null, string? documentId = null, string? documentName = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // With the defaults the query is page=1&page_size=30&orderby=create_time&desc=true.
            // bool.ToString gives "True", which is lowercased to "true".
            var queryParams = new List<string>
            {
                $"page={page}",
                $"page_size={pageSize}",
                $"orderby={orderBy}",
                $"desc={desc.ToString().ToLower()}"
            };

            // Optional filters are added only when non-empty, and their values are URL-escaped.
            // orderBy and the fixed parameters are not escaped.
            if (!string.IsNullOrEmpty(keywords))
            {
                queryParams.Add($"keywords={Uri.EscapeDataString(keywords)}");
            }
            if (!string.IsNullOrEmpty(documentId))
            {
                queryParams.Add($"id={Uri.EscapeDataString(documentId)}");
            }
            if (!string.IsNullOrEmpty(documentName))
            {
                queryParams.Add($"name={Uri.EscapeDataString(documentName)}");
            }

            var queryString = string.Join("&", queryParams);
            var url = $"{_baseUrl}/api/v1/datasets/{datasetId}/documents?{queryString}";
            var response = await _httpClient.GetAsync(url, cancellationToken);

            // A non-success status and a thrown exception both give null, so the caller cannot
            // tell them apart.
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync(cancellationToken);
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Lists chunks in a specific document with pagination and filtering.
    /// </summary>
    public async Task<string?> ListDocumentChunksAsync(string datasetId, string documentId, string? keywords = null, int page = 1, int pageSize = 1024, string? chunkId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var queryParams = new List<string>
            {
                $"page={page}",
                $"page_size={pageSize}"
            };

            if (!string.IsNullOrEmpty(keywords))
            {
                queryParams.Add($"keywords={Uri.EscapeDataString(keywords)}");
            }
            if (!string.IsNullOrEmpty(chunkId))
            {
                // The chunk filter is sent as the "id" parameter.
                queryParams.Add($"id={Uri.EscapeDataString(chunkId)}");
            }

            var queryString = string.Join("&", queryParams);
            var url = $"{_baseUrl}/api/v1/datasets/{datasetId}/documents/{documentId}/chunks?{queryString}";
            var response = await _httpClient.GetAsync(url, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync(cancellationToken);
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Shortens the filename so that it is no longer than 128 bytes in UTF-8.
    private static string ProcessFileName(string filePath)
    {
        // Worked case: a 130-byte ASCII base plus ".pdf" is 134 bytes. The extension takes 4
        // bytes, so maxBaseLength = 128 - 4 - 1 = 123, and the result is 123 + 4 = 127 bytes.
        // Names of 128 bytes or fewer are returned unchanged.
        var filename = Path.GetFileName(filePath);
        if (Encoding.UTF8.GetByteCount(filename) > 128)
        {
            var ext = Path.GetExtension(filename);
            var nameWithoutExt = Path.GetFileNameWithoutExtension(filename);
            var maxBaseLength = 128 - Encoding.UTF8.GetByteCount(ext) - 1;
            var trimmedName = "";
            // The growing prefix is measured again in UTF-8 at each step, so a character that
            // needs 2 or 3 bytes is counted at its real width. The loop stops at the first
            // character that would go past the limit.
            foreach (var c in nameWithoutExt)
            {
                if (Encoding.UTF8.GetByteCount($"{trimmedName}{c}") > maxBaseLength)
                {
                    break;
                }
                trimmedName += c;
            }
            // The extension is always kept whole; only the base name is shortened.
            filename = trimmedName + ext;
        }
        return filename;
    }

    /// <summary>
    /// Disposes the HTTP client.
    /// </summary>
    public void Dispose()
    {
        _httpClient?.Dispose();
    }

    #region Health Check and Document Status Methods
    /// <summary>
    /// Checks the health status of the RAGFlow service.
    /// </summary>
    public async Task<(bool IsHealthy, string? Content)> HealthCheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The health endpoint sits at the root rather than under /api/v1. Its body is returned
            // even when the status is not a success.
            var url = $"{_baseUrl}/health";
            var response = await _httpClient.GetAsync(url, cancellationToken);
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            return (response.IsSuccessStatusCode, content);
        }
        catch (Exception)
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Gets the status of a specific document by its ID.
    /// </summary>
    public async Task<string?> GetDocumentStatusAsync(string datasetId, string documentId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Requests the single-document path. GetDocumentByIdAsync reaches the same document
            // through a query filter on the list endpoint instead.
            var url = $"{_baseUrl}/api/v1/datasets/{datasetId}/documents/{documentId}";
            var response = await _httpClient.GetAsync(url, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync(cancellationToken);
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Gets detailed information about a document including its chunks.
    /// </summary>
    public async Task<string?> GetDocumentChunksAsync(string datasetId, string documentId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Uses the same path as ListDocumentChunksAsync but with no query string, so paging
            // and filtering are left to the server's defaults.
            var url = $"{_baseUrl}/api/v1/datasets/{datasetId}/documents/{documentId}/chunks";
            var response = await _httpClient.GetAsync(url, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync(cancellationToken);
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Gets a specific document by its ID using the dataset documents endpoint.
    /// </summary>
    public async Task<string?> GetDocumentByIdAsync(string datasetId, string documentId, CancellationToken cancellationToken = default)
    {
        try
        {
            // documentId is placed into the query without escaping, unlike the filters in
            // ListDocumentsAsync.
            var url = $"{_baseUrl}/api/v1/datasets/{datasetId}/documents?id={documentId}";
            var response = await _httpClient.GetAsync(url, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync(cancellationToken);
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
    #endregion
}
