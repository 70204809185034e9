/*
 * Exposes feedback submission over the pipe router: RegisterRoutes binds two request names to one
 * handler, which parses the request payload into a FeedbackDto, awaits the settings manager's send
 * call, and returns its result tagged with the request's id.
 */
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Common.NamedPipes;
using GateKeeper.Core.Util;
using System;
using System.Threading.Tasks;

namespace GateKeeper.Core.Communication.Controllers
{
    public class FeedbackController : CommunicationBaseController
    {
        public FeedbackController(IAppContext context) : base(context) { }

        private SettingsManager SettingsManager => _context.SettingsManager;
        private CommunicationRouter router => _context.Router;

        public void RegisterRoutes()
        {
            router.Register("SubmitFeedback", SubmitFeedback); // handle feedback
            // Both names reach the same handler, so a client sending either one gets identical
            // behaviour.
            router.Register("SendFeedback", SubmitFeedback); // handle feedback
        }
        public Task<PipeResponse> SubmitFeedback(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                FeedbackDto d = PipeUtilities.ParsePayload<FeedbackDto>(request.Payload);
                return PipeUtilities.FromResult(await SettingsManager.ReqHandler_SendFeedback(d), request.RequestId);
            }, request.RequestId);
        }
    }
}
