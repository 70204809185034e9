/*
 * Lets the user pick one of several credentials from a combo box, records the pick in
 * Context.ChosenCredential, and builds the next login step from it. The combo box is filled on
 * each OnAdvise and emptied on OnUnadvise, so its entries follow the list given to the
 * constructor. OnLogin maps the selected index back into that same list by position.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
	[ClassInterface(ClassInterfaceType.None)]
	class MultipleCredentialsPage : CredentialPage
    {
		private ComboBoxControl listCredentialsControl;
		private readonly List<CPFindCredentialsResponseCredential> credentialsList;
		private readonly int TimeoutSeconds = 60;
		public MultipleCredentialsPage(IGKCPContext context, List<CPFindCredentialsResponseCredential> dto) : base(context)
		{
			credentialsList = dto;
			_timeoutSeconds = TimeoutSeconds;
		}

		public override IEnumerable<CredentialControl> GetControls()
		{
			listCredentialsControl = new(this, 0, new string[0], true);
			return new List<CredentialControl> { IconControl, TitleControl, new SmallTextControl(this, "SELECT YOUR CREDENTIAL TO LOGIN"),
			listCredentialsControl, new SmallTextControl(this, string.Format("You have {0} seconds to select a credential.", TimeoutSeconds)),
			new SubmitButtonControl(this, listCredentialsControl), HomeControl };
		}

		public override LoginPages GetPageInfo()
		{
			return LoginPages.SelectCredentialPage;
		}

		public override void OnSelected()
		{
			base.OnSelected();
			StartTimeout();
		}

		public override void OnAdvise()
		{
			ClearComboBox();
			var showChildGPOId = credentialsList.Any(x => credentialsList.FirstOrDefault().UserID != x.UserID);
			foreach (var credential in credentialsList)
			{
				var addString = showChildGPOId ? credential.DisplayName + ": " + credential.Credential.Domain + "\\" + credential.Credential.UserName :
					credential.Credential.Domain + "\\" + credential.Credential.UserName;
				listCredentialsControl.Add(addString);
			}
			listCredentialsControl.SelectedIndex = 0;
			base.OnAdvise();
		}

		public override void OnUnadvise()
		{
			ClearComboBox();
			base.OnUnadvise();
		}

		private void ClearComboBox()
		{
			if (listCredentialsControl is not null)
			{
				var count = listCredentialsControl.Count;
				// Removes from the last index down, so each removal leaves the remaining lower
				// indexes unchanged.
				for (int i = count - 1; i >= 0; i--)
				{
					listCredentialsControl.Remove(i);
				}
			}
		}

		public override LoginStructure OnLogin()
		{
			// Entries were added in list order, so the combo index is also the list index.
			var selectedCredential = credentialsList[listCredentialsControl.SelectedIndex];
			Context.ChosenCredential = selectedCredential;
			return LoginStructureHelper.CreateLoginStructureForChosenCredential(Context);
		}
	}
}
