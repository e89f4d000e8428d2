/*
 * The calls a session makes on arc's external MCP endpoints.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.API
{
    public interface IArcMcpClient
    {
        Task<ArcMcpCatalog> GetCatalogAsync();

        Task ConnectAsync(string server, string apiKey);

        Task DisconnectAsync(string server);

        Task<string> CallToolAsync(string tool, JObject arguments);
    }
}
