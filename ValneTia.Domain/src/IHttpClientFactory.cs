namespace ValneTia.Domain;

/// <summary>Gives an HttpClient for a named use.</summary>
public interface IHttpClientFactory
{
    HttpClient CreateClient(string name);
}
