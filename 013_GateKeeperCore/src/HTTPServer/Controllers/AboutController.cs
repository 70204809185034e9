/*
 * Serves read-only client information to the local UI over GET: the entry assembly's version,
 * update checks, and a status snapshot built from Manager.Instance, where a missing subsystem
 * yields a default value instead of an error.
 */
using GateKeeper.Common;
using System;
using System.Linq;
using System.Reflection;
using System.Web.Http;

namespace GateKeeper.Core.HTTPServer.Controllers
{
  public class AboutController : ApiController
  {
    [HttpGet]
    public IHttpActionResult GetClientVersion()
    {
      return Ok(Assembly.GetEntryAssembly().GetName().Version.ToString());
    }

    [HttpGet]
    public IHttpActionResult CheckForUpdates()
    {
      // A true result gives 200 with an empty body and false gives 404, so callers read the
      // outcome from the status code alone.
      if (Manager.Instance.Native.CheckForUpdates())
        return Ok();

      return NotFound();
    }

    [HttpGet]
    public IHttpActionResult IsUpdateAvailable()
    {
      if (Manager.Instance.UpdateAvailable != null)
        return Ok(new { result = Manager.Instance.UpdateAvailable });

      return NotFound();
    }

    [HttpGet]
    public IHttpActionResult GetRemoteVersion()
    {
      return NotFound();
    }

    [HttpGet]
    public IHttpActionResult GetClientStatus()
    {   
      // With no server connection the status reads Waiting, the sync time reads DateTime.MinValue
      // and the URL below becomes "--".
      ServerStatus serverStatus = Manager.Instance.Server?.HubInfo.Status ?? ServerStatus.Waiting;
      DateTime lastSynced = Manager.Instance.Server?.HubInfo.LastSynced ?? DateTime.MinValue;
      int BLECount = Manager.Instance.BLEAdaptersList != null ? Manager.Instance.BLEAdaptersList.Count() : 0;
      int FPCount = Manager.Instance.fingerCapture != null ? 1 : 0;
      // The smart-card count is 1 only when an NFC reader exists and its state is anything other
      // than NOT_READY.
      int SCCount = Manager.Instance.NFC == null || Manager.Instance.NFC.CurrentReaderState == Connected.NFC.NFCReaderState.NOT_READY ? 0 : 1;
      string version = Assembly.GetEntryAssembly().GetName().Version.ToString();
      string serverURL = Manager.Instance.Server != null ? $"{Manager.Instance.Server.HubInfo.Host}:{Manager.Instance.Server.HubInfo.Port}" : "--";

      var model = new ClientStatus
      {
        VersionAsString = version,
        ServerStatus = serverStatus,
        ServerSync = lastSynced,
        ServerURL = serverURL,
        BLECount = BLECount,
        FPCount = FPCount,
        SCCount = SCCount
      };

      return Ok(model);
    }


  }

  
}
