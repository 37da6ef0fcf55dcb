// Stand-in for the maker's PC.Framework.Core framework, which can't be had: the multipart helpers the service calls.
using Microsoft.Net.Http.Headers;

namespace PC.Framework.Core.Utils;

public static class MultipartRequestHelper
{
    public static bool IsMultipartContentType(string contentType) =>
        !string.IsNullOrEmpty(contentType) && contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase);

    public static string GetBoundary(MediaTypeHeaderValue contentType, int lengthLimit)
    {
        var boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
        if (string.IsNullOrWhiteSpace(boundary)) throw new InvalidDataException("Missing content-type boundary.");
        if (boundary.Length > lengthLimit) throw new InvalidDataException($"Multipart boundary length limit {lengthLimit} exceeded.");
        return boundary;
    }

    public static bool HasFileContentDisposition(ContentDispositionHeaderValue contentDisposition) =>
        IsFormData(contentDisposition) && (!string.IsNullOrEmpty(contentDisposition.FileName.Value) || !string.IsNullOrEmpty(contentDisposition.FileNameStar.Value));

    public static bool HasFormDataContentDisposition(ContentDispositionHeaderValue contentDisposition) =>
        IsFormData(contentDisposition) && string.IsNullOrEmpty(contentDisposition.FileName.Value) && string.IsNullOrEmpty(contentDisposition.FileNameStar.Value);

    private static bool IsFormData(ContentDispositionHeaderValue contentDisposition) =>
        contentDisposition != null && contentDisposition.DispositionType.Equals("form-data");
}
