/*
 * Declares UploadResult, holding an upload's URL, id, delete token and expiry.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace LiteShot;

internal sealed record UploadResult(string Url, string Id, string DeleteToken, DateTime Expires);
