/*
 * Shows an error message and help text passed in at construction, along with the icon, title and
 * home control. OnAdvise writes both strings into their controls again. OnLogin returns null
 * because the page offers no sign-in.
 */
namespace GateKeeper.CredentialProviderCredUI.Windows
{
    using GateKeeper.CredentialProviderCommon.Windows.Enums;
    using System.Collections.Generic;

    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class ErrorPage : CredentialPage
    {
        private SmallTextControl messageControl;
        private SmallTextControl helpControl;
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

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                messageControl,
                helpControl,
                HomeControl
            };
        }

        /// <summary>
        /// Uses the controls created in GetControls, so GetControls must have run before advise.
        /// </summary>
        public override void OnAdvise()
        {
            messageControl.Text = _message;
            helpControl.Text = _help;

            base.OnAdvise();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.USER_ERROR;
        }

        /// <summary>
        /// No credential is produced from this page, so the result is null.
        /// </summary>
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
