using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using System;
using System.Net;
using System.Threading.Tasks;

namespace GateKeeper.Core.Util
{
    /// <summary>
    /// Base of the pipe controllers: holds the context and guards handlers that need a connected user.
    /// </summary>
    public class CommunicationBaseController
    {
        protected IAppContext _context;

        public CommunicationBaseController(IAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Runs the handler only while a user is connected; otherwise answers 401.
        /// </summary>
        public Task<PipeResponse> IsUserConnected(PipeRequest request, Func<Task<PipeResponse>> handler)
        {
            if (_context.CurrentUser == null)
                return Task.FromResult(Result.Fail("User not connected", HttpStatusCode.Unauthorized).FromResult(request.RequestId));
            return handler();
        }
    }
}
