/*
 * Backs a feedback form. The email is prefilled from the connected user, and SubmitRequest sends
 * the email and the comment text to the feedback API call, then returns its Result to the caller.
 * IsUploading and CharactersLeft are bound values that this class stores but does not change
 * itself.
 */
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Data;
using System;
using System.Threading.Tasks;

namespace GateKeeper.Client.Windows.ViewModels
{
    public class HelpViewModel : ViewModelBase
    {
        public string CharactersLeft
        {
            get => _charactersLeft;
            set
            {
                _charactersLeft = value;
                OnPropertyChanged(nameof(CharactersLeft));
            }
        }

        public string Email
        {
            get => _email;
            set
            {
                // Null, empty and unchanged values are ignored, so the field can't be cleared
                // through this setter and no notification fires when nothing changes. With no
                // connected user, the constructor leaves _email null without raising anything.
                if (!string.IsNullOrEmpty(value) && !value.Equals(_email))
                {
                    _email = value;
                    OnPropertyChanged(nameof(Email));
                }
            }
        }

        public string Comments
        {
            get => _comments;
            set
            {
                _comments = value;
                OnPropertyChanged(nameof(Comments));
            }
        }

        public bool IsUploading
        {
            get => _isUploading;
            set
            {
                _isUploading = value;
                OnPropertyChanged(nameof(IsUploading));
            }
        }

        string _email;
        string _comments;
        string _charactersLeft = "Characters Left: 500";
        bool _isUploading;

        public HelpViewModel() 
        {
            Email = DataProvider.Instance?.User?.Email;
        }

        /// <summary>
        /// Packs the two properties into an anonymous object with members named Email and Comments,
        /// using their values at the moment of the call.
        /// </summary>
        public async Task<Result> SubmitRequest()
        {
            return await APICalls.SendFeedback(new
            {
                Email,
                Comments
            });
        }
    }
}
