using GateKeeper.RemoteManagement.Windows.Models;using GateKeeper.RemoteManagement.Windows.Services;using Microsoft.Extensions.Hosting;using Serilog;
namespace GateKeeper.RemoteManagement.Windows.Helpers{public interface IConnectionProvider{Task<bool> IsRpcAvailable();Task<string> GetTokenAsync();ConnectionInfo GetConnectionInfo();void ResetToken();}}
