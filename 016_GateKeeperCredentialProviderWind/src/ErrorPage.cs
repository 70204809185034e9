/*
 * Displays a message and help text supplied by the caller, with a link home, and offers nothing to
 * submit. The constructor keeps both strings, and GetControls creates the two text controls from
 * them. OnAdvise writes the strings into those controls again before the base advise runs, so the
 * page shows the stored text each time it is advised. OnLogin returns null.
 */
using CredProvider.NET.Interop2;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ErrorPage : CredentialPage
    {
        SmallTextControl messageControl;
        SmallTextControl helpControl;

        private readonly string _help;
        private readonly string _message;

        public ErrorPage(IGKCPContext context, string message, string help) : base(context)
        {
            _help = help;
            _message = message;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {

            messageControl = new SmallTextControl(this, _message);
            helpControl = new SmallTextControl(this, _help);
            var UIControls = new List<CredentialControl>()
            {
                IconControl,
                TitleControl,
                messageControl,
                helpControl,
                HomeControl
            };

            return UIControls;
        }

        public override void OnAdvise()
        {
            // OnAdvise uses the controls that GetControls created, so GetControls must have run
            // first.
            messageControl.Text = _message;
            helpControl.Text = _help;
            base.OnAdvise();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.ErrorPage;
        }

        public override LoginStructure OnLogin()
        {
            return null;
        }

        public override void OnSelected()
        {
            base.OnSelected();
        }

    }
}
