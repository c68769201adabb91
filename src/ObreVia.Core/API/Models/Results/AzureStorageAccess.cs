/*
 * Pairs a token string with an expiry time that defaults to DateTime.MinValue.
 */
namespace ObreVia.Core.API.Models.Results;
internal class AzureStorageAccess
{
    public string Token { get; set; }
    public DateTime Exp { get; set; } = DateTime.MinValue;


}
