/*
 * Declares a single server-side call, asking for one device's forced sync.
 */
using System.Threading.Tasks;
using dorsaZo.Shared.Dtos;
namespace dorsaZo.Shared.Hubs;

public interface ISyncHubServer
{
    Task RequestForceSync(string deviceMediaDrmId);
}
