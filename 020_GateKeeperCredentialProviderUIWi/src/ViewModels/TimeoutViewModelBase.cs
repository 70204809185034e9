/*
 * Provides a one-second countdown for pages that send the user away after a set time. StartTimeout
 * sets TimeLeft to TotalTime and starts a loop that decrements it each second and calls OnTimeout
 * at zero. Each TimeLeft change refreshes the label and recolours the progress brush. Initialize
 * and OnNavigatedFrom are sealed, so derived pages hook in through the WithTimeout methods, and
 * leaving a page cancels the countdown before the page's own cleanup runs.
 */
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public abstract class TimeoutViewModelBase : ViewModelBase
    {
        private int _timeLeft;
        private Brush _progressBrush = Brushes.DarkGreen;
        private CancellationTokenSource _timeoutCts;

        /// <summary>
        /// A TotalTime of zero or less disables the countdown: StartTimeout returns at once, the
        /// label is empty and the brush is left unchanged.
        /// </summary>
        public abstract int TotalTime { get; }

        // Abstract to force implementation in derived classes
        protected abstract void OnTimeout();

        protected abstract void InitializeWithTimeout();
        protected abstract void OnNavigatedFromWithTimeout();

        #region TimeOut

        public int TimeLeft
        {
            get => _timeLeft;
            set
            {
                if (_timeLeft != value)
                {
                    _timeLeft = value;
                    OnPropertyChanged(nameof(TimeLeft));
                    OnPropertyChanged(nameof(TimeLeftLabel));
                    UpdateProgressBrush();
                }
            }
        }

        public string TimeLeftLabel
        => TotalTime <= 0 ? string.Empty : $"{TimeLeft} s";

        public Brush ProgressBrush
        {
            get => _progressBrush;
            set
            {
                if (_progressBrush != value)
                {
                    _progressBrush = value;
                    OnPropertyChanged(nameof(ProgressBrush));
                }
            }
        }

        private void UpdateProgressBrush()
        {
            if (TotalTime <= 0)
                return;

            // With TotalTime 60: 40 s left gives 0.67, green; 20 s gives 0.33, orange; 12 s gives
            // exactly 0.2, which is not above 0.2, so red.
            double ratio = (double)TimeLeft / TotalTime;
            if (ratio > 0.5)
                ProgressBrush = Brushes.DarkGreen;
            else if (ratio > 0.2)
                ProgressBrush = Brushes.DarkOrange;
            else
                ProgressBrush = Brushes.DarkRed;
        }

        public void StartTimeout()
        {
            if (TotalTime <= 0)
                return;
            
            // Cancelling the old source ends any loop already running, so a restart never leaves
            // two loops decrementing TimeLeft.
            _timeoutCts?.Cancel();
            _timeoutCts = new CancellationTokenSource();

            TimeLeft = TotalTime;
            UpdateProgressBrush();
            // Not awaited: the loop carries on by itself and this method returns once the first
            // delay starts.
            RunTimeoutAsync(_timeoutCts.Token);
        }

        public void CancelTimeout()
        {
            _timeoutCts?.Cancel();
            _timeoutCts = null;
        }

        private async void RunTimeoutAsync(CancellationToken token)
        {
            try
            {
                // A cancelled token makes Task.Delay throw TaskCanceledException, so cancellation
                // skips OnTimeout and lands in the first catch.
                while (TimeLeft > 0)
                {
                    await Task.Delay(1000, token);
                    TimeLeft--;
                }
                OnTimeout();
            }
            catch (TaskCanceledException)
            {
                // expected on re-entry
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Exception in RunTimeoutAsync: {ex}");
            }
        }
        #endregion
        
        #region Page Navigation
        /// <summary>
        /// CancelTimeout runs before the derived cleanup, so OnTimeout cannot fire after the page
        /// is left.
        /// </summary>
        public sealed override async void OnNavigatedFrom()
        {
            CancelTimeout();
            OnNavigatedFromWithTimeout();
            await Task.CompletedTask;
        }
        public sealed override async void Initialize()
        {
            InitializeWithTimeout();
            await Task.CompletedTask;
        }
        #endregion
    }

}
