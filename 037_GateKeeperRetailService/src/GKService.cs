/*
 * Runs a Windows service that watches Bluetooth advertisements from one paired key, either a key
 * fob or a phone. It feeds signal strength and button bytes into per-address decision engines,
 * then locks or logs off the session and answers credential-provider login requests from the
 * resulting decisions. The constructor wires the credential-provider callbacks, the
 * decision-changed event, power and session events and a one-shot logout timer. OnStart loads
 * stats, opens a named-pipe host and starts mainTask_Run, which loops every 100 ms through
 * pairing, sample processing, battery reads, daily stats and firmware updates. Suspend and OnStop
 * cancel the token, wait for that loop and close the radio; resume rebuilds the host and the loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using GateKeeper.Common;
using GateKeeper.DRAROTIX;
using GateKeeper.BLE;
using System.Timers;
using GateKeeper.BLE.DFU;

namespace GateKeeper.Retail.Service
{
	public class GKService : GKServiceBase
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Data folder under common application data; the stats file inside it is loaded in OnStart
		/// and saved on every session change and on stop.
		/// </summary>
		private static readonly string BASE_PATH = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"GateKeeper\");
		private static readonly string STATS_PATH = System.IO.Path.Combine(BASE_PATH, "retail-stats.json");
		private static readonly string STATS_URI = "https://stats.example/api/v1/software/statistics";

		/// <summary>
		/// Compared with the first manufacturer-data byte when pairing or matching Android phones;
		/// IPHONE_MAGIC is compared with Data[8] of a 29-byte advertisement.
		/// </summary>
		private const byte PHONE_MAGIC = 0x17;
		private const byte IPHONE_MAGIC = 0x18;

		/// <summary>
		/// Static so that one scanning loop exists at a time; all three are replaced together on
		/// each start or resume, and mainTask_Run reads ct on every pass.
		/// </summary>
		private static Task mainTask;
		private static CancellationTokenSource tokenSource;
		private static CancellationToken ct;

		private ServiceChannel channel;
		private ServiceHost host;
		/// <summary>
		/// Makes repeated suspend or resume notifications no-ops, since OnPowerEvent is reached
		/// both from the service manager and through ManualPowerEvent.
		/// </summary>
		private bool suspended;

		/// <summary>
		/// Time of reading and level; ReadBattery rereads when this is null or more than a day old,
		/// and the iOS scan path overwrites it directly.
		/// </summary>
		internal Tuple<DateTime, int> battery;
		/// <summary>
		/// True only while no pairing is in progress and an identity is stored; mainTask_Run scans
		/// only when this holds or pairing is active.
		/// </summary>
		internal bool IsKeyRegistered { get { return (pairing == PairMode.None && state.Settings.PairedKeyIdentity != null); } }
		internal DecisionEngineManager _engineManager = new DecisionEngineManager();
		internal bool enabled = true;
		/// <summary>
		/// Last scenario reported by the credential provider; cp_Login uses it to choose the CredUI
		/// flow or the normal flow.
		/// </summary>
		internal UsageScenario _currentCPUsage = UsageScenario.kInactiveSession;
		//retail enabled device 
		public string retailAllowedDevice = "";
		/// <summary>
		/// Set to PairMode.Key to make the loop pair the first sufficiently close advertisement;
		/// cleared as soon as one is close enough.
		/// </summary>
		internal PairMode pairing;
		internal bool updatedNotification;
		internal bool dashboardNotification;
		internal State state;
		internal FirmwareUpdater updater;
		internal bool firmwareAvailableNotification;
		internal bool firmwareUpdatedNotification;
		internal bool firmwareUpdatedFailedNotification;
		/// <summary>
		/// Consumed by mainTask_Run, which clears it after one attempt whether or not the
		/// connection succeeded.
		/// </summary>
		internal bool updateFirmware;
		internal int firmwareProgress;
		internal bool firmwarePrompted;

		/// <summary>
		/// Cleared while a GATT connection is open (firmware update, battery read), so chooseToLock
		/// ignores decision changes in that window; the previous value is restored afterwards.
		/// </summary>
		internal bool lockingEnabled = true;
		internal bool rangeTestEnabled = false;

		private HashSet<string> _allowedDevices = null;

		internal System.Timers.Timer logoutDialogTimer = null;

		public GKService()
		{
			// InitializeComponent sets the service capabilities before logging and state are
			// created; the callbacks below are registered before OnStart calls CP.Start.
			InitializeComponent();

			log4net.Config.XmlConfigurator.Configure();

			channel = new ServiceChannel(this);
			state = new State();
			state.CP.OnPing = new PingHandler(cp_Ping);
			state.CP.OnLogin = new LoginHandler(cp_Login);
			state.CP.OnUpdatePassword = new UpdatePasswordHandler(cp_UpdatePassword);
			state.CP.OnSetUsage = new UsageHandler(cp_SetUsage);
			_engineManager.DecisionChanged += _engineManager_DecisionChanged;

			updater = new FirmwareUpdater();
			updater.ProgressChanged += (s, e) =>
			{
				firmwareProgress = e.ApplicationProgress;
			};

			// Routes session-level system events into the same handlers as the service-manager
			// callbacks, so one power change can arrive twice; the suspended flag absorbs the
			// duplicate.
			Microsoft.Win32.SystemEvents.PowerModeChanged += (a, b) => ManualPowerEvent(b);
			SystemEvents.SessionSwitch += (a, b) => ManualSessionChange(b);

			logoutDialogTimer = new System.Timers.Timer();
			// One-shot 30 s countdown: chooseToLock starts it with the logout prompt shown, and
			// when it elapses the prompt is cleared and the user is logged off.
			logoutDialogTimer.Interval = 1000 * 30;
			logoutDialogTimer.AutoReset = false; //Only run once!
			logoutDialogTimer.Elapsed += (s, e) =>
			{
				this.channel.PromptLogoutNotification = false;
				this.logoutDialogTimer.Enabled = false;

				Logout.sysLogoff();

				log.Info("Automatic Logout after timer expired");
            };
		}

		/// <summary>
		/// Auto modes take precedence. When auto lock or logout is on and any address has a lock
		/// decision, only the paired identity acts. Otherwise the click modes act on lock-button
		/// decisions. If auto mode is on but no lock decision exists, the click branch is still
		/// checked.
		/// </summary>
		private void chooseToLock(string address)
		{
			var allLockDecisions = _engineManager.GetAddressDecisionPairsForDecision(GateKeeper.Common.DecisionType.GKDC_DECISION_TO_LOCK);
			var allLockButtonDecisions = _engineManager.GetAddressDecisionPairsForDecision(GateKeeper.Common.DecisionType.GKDC_DECISION_TO_LOCK_BUTTON);

			if ((channel.AutoLock || channel.AutoLogout) && !Utils.IsNullorEmpty(allLockDecisions))
			{
				// The double negation means the address must equal the paired identity; with no
				// key paired the null-conditional gives null, which a non-null address never
				// equals.
				if (lockingEnabled && !(address != state.Settings.PairedKeyIdentity?.Identity) && !rangeTestEnabled)
				{
					if (channel.AutoLogout)
					{
						// An already running countdown is left alone, so repeated lock decisions
						// do not restart the 30 s prompt.
						if (!logoutDialogTimer.Enabled)
						{
							channel.PromptLogoutNotification = true;

							logoutDialogTimer.Enabled = true;
							logoutDialogTimer.Start();
						}
					}
					else //AutoLock == true
					{
						log.Info("Automatic Lock");

						Locker.LockInteractiveSession();
					}
				}
			}
			else if (channel.ClickLock || channel.ClickLogout)
			{
				if (!Utils.IsNullorEmpty(allLockButtonDecisions) && lockingEnabled && !rangeTestEnabled)
				{
					if (!(address != state.Settings.PairedKeyIdentity?.Identity))
					{
						if (channel.ClickLogout)
						{
							Logout.sysLogoff();

							log.Info("Button Logout");
						}
						else //ClickLock == true
						{
							Locker.LockInteractiveSession();

							log.Info("Button Lock");
						}

					}
				}
			}
		}

		/// <summary>
		/// Runs on every decision change, including changes to unlock; chooseToLock itself decides
		/// whether any lock or lock-button decision warrants action.
		/// </summary>
		private void _engineManager_DecisionChanged(object sender, DecisionEngineManagerDecisionChangedEventArgs e)
		{
			log.Info(string.Format("Decision changed, {0} - {1} => {2}", e.Address, e.OldDecision, e.NewDecision));

			chooseToLock(e.Address);
		}

		public void ManualPowerEvent(Microsoft.Win32.PowerModeChangedEventArgs ea)
		{
			// The three PowerModes values are all mapped, so this initial value only covers any
			// other mode.
			PowerBroadcastStatus event_type = PowerBroadcastStatus.Suspend;

			switch (ea.Mode)
			{
				case PowerModes.Resume:
					event_type = PowerBroadcastStatus.ResumeSuspend;
					break;
				case PowerModes.Suspend:
					event_type = PowerBroadcastStatus.Suspend;
					break;
				case PowerModes.StatusChange:
					event_type = PowerBroadcastStatus.PowerStatusChange;
					break;
			}

			OnPowerEvent(event_type);
		}

		/// <summary>
		/// Mirrors OnSessionChange for events raised in the service process; either path updates
		/// and saves the stats.
		/// </summary>
		public void ManualSessionChange(Microsoft.Win32.SessionSwitchEventArgs ea)
		{
			log.Info("ManualSessionChange (" + ea.Reason.ToString() + ")");

			if (ea.Reason == SessionSwitchReason.SessionLock)
			{
				state.Stats.Lock(state.Settings.ScreensaverTimeout);
			}
			else if (ea.Reason == SessionSwitchReason.SessionUnlock)
			{
				state.Stats.Unlock();
			}

			state.Stats.Save(STATS_PATH);
		}

		protected override void OnStart(string[] args)
		{
			// Locking on the instance serializes start, stop and power handling, which all replace
			// or tear down host, token and task.
			lock (this)
			{
				log.Info("OnStart");

				// Any failure is logged and the remaining startup steps are skipped; the service
				// still reports that startup finished.
				try
				{
					// One-time flag: the notification is raised once and the setting is persisted
					// as false so it does not repeat.
					if (state.Settings.ShowUpdateNotification)
					{
						updatedNotification = true;
						state.Settings.ShowUpdateNotification = false;
						state.Settings.Save();
					}

					state.Stats.Load(STATS_PATH);
					state.CP.Start();

					// Same pipe address and binding are rebuilt on resume in OnPowerEvent.
					host = new ServiceHost(channel, new Uri("net.pipe://localhost/GKServiceChannel"));
					host.AddServiceEndpoint(typeof(IGKServiceChannel), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None), "");
					host.Open();

					tokenSource = new CancellationTokenSource();
					ct = tokenSource.Token;

					// mainTask_Run reads the static ct, so it is assigned before the task starts.
					mainTask = Task.Factory.StartNew(mainTask_Run, ct);
				}
				catch (Exception e)
				{
					log.Error("Error in OnStart", e);
				}

				log.Info("Startup finished");
			}
		}

		protected override void OnStop()
		{
			lock (this)
			{
				log.Info("OnStop");

				// Closes the host first so that no client commands arrive during shutdown.
				// Cancellation is requested and the scan cancelled before waiting. The radio is
				// closed only after the loop has ended, so the loop never uses a closed adapter.
				try
				{
					host.Close(TimeSpan.FromSeconds(1));

					state.Stats.Save(STATS_PATH);

					tokenSource.Cancel();
					state.BT.CancelScan();
					mainTask.Wait();
					state.BT.Close();
					state.CP.Stop();

					log.Info("Locking via service shutdown");
					// Disconnects the interactive session when the service stops.
					Native.DisconnectSession();
				}
				catch (Exception e)
				{
					log.Error("Error in OnStop", e);
				}
			}
		}

		protected override Boolean OnPowerEvent(PowerBroadcastStatus powerStatus)
		{
			lock (this)
			{
				log.Info("OnPowerEvent (" + powerStatus.ToString() + ")");

				// Suspend performs the same teardown as OnStop, without saving stats or stopping
				// the credential provider; resume repeats the OnStart host and task setup.
				if (powerStatus == PowerBroadcastStatus.Suspend && !suspended)
				{
					suspended = true;
					host.Close(TimeSpan.FromSeconds(1));

					tokenSource.Cancel();
					state.BT.CancelScan();
					mainTask.Wait();
					state.BT.Close();
				}
				else if (powerStatus == PowerBroadcastStatus.ResumeSuspend && suspended)
				{
					suspended = false;
					host = new ServiceHost(channel, new Uri("net.pipe://localhost/GKServiceChannel"));
					host.AddServiceEndpoint(typeof(IGKServiceChannel), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None), "");
					host.Open();

					tokenSource = new CancellationTokenSource();
					ct = tokenSource.Token;

					mainTask = Task.Factory.StartNew(mainTask_Run, ct);
				}

				return base.OnPowerEvent(powerStatus);
			}
		}

		protected override void OnSessionChange(SessionChangeDescription changeDescription)
		{
			log.Info("OnSessionChange (" + changeDescription.Reason.ToString());

			// Logoff counts as a lock and logon as an unlock for the statistics; every reason
			// saves the stats file.
			if (changeDescription.Reason == SessionChangeReason.SessionLogoff || changeDescription.Reason == SessionChangeReason.SessionLock)
			{
				state.Stats.Lock(state.Settings.ScreensaverTimeout);
			}
			else if (changeDescription.Reason == SessionChangeReason.SessionLogon || changeDescription.Reason == SessionChangeReason.SessionUnlock)
			{
				state.Stats.Unlock();
			}

			state.Stats.Save(STATS_PATH);

			base.OnSessionChange(changeDescription);
		}


		/// <summary>
		/// Looks up the stored credential by PIN, replaces its password and stores it back under
		/// the same PIN. Any exception is logged and swallowed, so the caller gets no failure
		/// signal.
		/// </summary>
		private void cp_UpdatePassword(Guid id, string pin, string password)
		{
			try
			{
				var credential = state.Settings.GetCredential(pin);

				credential.Password = password;
				state.Settings.PutCredential(credential, pin);
				state.Settings.Save();
			}
			catch (Exception e)
			{
				log.Error("Error in cp_UpdatePassword", e);
			}
		}

		private void cp_SetUsage(UsageScenario usage)
		{
			log.Info("CP Usage: " + usage.ToString());
			this._currentCPUsage = usage;
		}

		/// <summary>
		/// Checks run in order: disabled service or login, closed radio, then the usage scenario.
		/// Each early exit returns only a message, with no credential.
		/// </summary>
		private LoginResponse cp_Login(string pin)
		{
			try
			{
				if (!enabled || state.Settings.Login == LoginOption.DISABLED)
				{
					return new LoginResponse
					{
						Message = "GateKeeper login is disabled"
					};
				} 

				if (!state.BT.IsOpen)
                {
					return new LoginResponse
					{
						Message = "Please reinsert the USB dongle"
					};
                }
				
				var allUnlockDecisions = _engineManager.GetAddressDecisionPairsForDecision(GateKeeper.Common.DecisionType.GKDC_DECISION_TO_UNLOCK);

				int knownUnlockingKeys = (allUnlockDecisions as
					System.Tuple<string, GateKeeper.Common.DecisionType>[]).Count();

				// Lazily filters unlock decisions down to the paired identity; it is enumerated by
				// the log loop and again by the responders' Count calls. A null PairedKeyIdentity
				// throws here and ends in the catch below.
				var knownRegisteredUnlockingKeys = allUnlockDecisions
					.Where(a => { return a.Item1 == state.Settings.PairedKeyIdentity.Identity; });

				foreach (var pair in knownRegisteredUnlockingKeys)
				{

					log.InfoFormat("ADDR/DEC PAIR: id={0}; dectype={1}", pair.Item1, pair.Item2);
				}

				// Scenarios not listed fall through to the internal-error message.
				switch (this._currentCPUsage)
				{ 
				    case UsageScenario.kCredUISession:
						{
							return RespondToCredUILogin(pin, state.Settings.Login, knownRegisteredUnlockingKeys);
						}
				    case UsageScenario.kRestrictedInteractiveSession:
				    case UsageScenario.kInactiveSession:
					case UsageScenario.kRDP:
				    case UsageScenario.kInteractiveSession:
						{
							return RespondToNormalLogin(pin, state.Settings.Login, knownRegisteredUnlockingKeys);
						}
				}
				return new LoginResponse
				{
					Message = "Internal error, please contact Example Vendor Support"
				};
			}
			catch (Exception e)
			{
				log.Error("Error in cp_Login", e);
				// On any exception the response carries neither a credential nor a message.
				return new LoginResponse();
			}
		}

		/// <summary>
		/// Requires at least one unlock decision for the paired key. FOB needs a PIN, AUTO uses the
		/// credential stored for a null PIN, and CLICK accepts a button press in place of a PIN.
		/// Example: CLICK with an UNLOCK_BUTTON decision and an empty PIN returns the null-PIN
		/// credential; without a button decision and without a PIN it returns the touch message.
		/// </summary>
		private LoginResponse RespondToNormalLogin(string pin, LoginOption loginOption, IEnumerable<Tuple<string, DecisionType>>
			knownAddressesWithUnlockDecision) 
		{
			if (knownAddressesWithUnlockDecision.Count() == 0)
            {
				return new LoginResponse
				{
					Message = "Key not in range"
				};
			}

			switch (loginOption)
			{
				case LoginOption.FOB:
					if (string.IsNullOrEmpty(pin))
					{
						return new LoginResponse
						{
							Message = "Please enter your GateKeeper PIN."
						};
					}
					else
					{
						return new LoginResponse
						{
							Credential = state.Settings.GetCredential(pin),
							ID = Guid.NewGuid()
						};
					}
				case LoginOption.AUTO:
					return new LoginResponse
					{
						Credential = state.Settings.GetCredential(null),
						ID = Guid.NewGuid()
					};
				case LoginOption.CLICK:

					// HasFlag treats DecisionType as flags, so any decision carrying the
					// unlock-button bit counts as a touch.
					bool hasAnyButtonPress = knownAddressesWithUnlockDecision
						.Where(a => {
							return a.Item2.HasFlag(DecisionType.GKDC_DECISION_TO_UNLOCK_BUTTON);
						}).Count() > 0;

					if (hasAnyButtonPress)
                    {
						return new LoginResponse
						{
							Credential = state.Settings.GetCredential(null),
							ID = Guid.NewGuid()
						};
					}
					else if (!string.IsNullOrEmpty(pin)) 
					{ 

						return new LoginResponse
						{
							Credential = state.Settings.GetCredential(pin),
							ID = Guid.NewGuid()
						};
					}
					else
                    {
						return new LoginResponse
						{
							Message = "Touch-to-login could not find any touching keys"
						};
					}

			}

			return new LoginResponse
			{
				Message = "Internal error, please contact Example Vendor Support"
			};
		}

		/// <summary>
		/// In the CredUI scenario a PIN is always required whatever the login option, and a PIN
		/// with no stored credential is reported as a failed login instead of returning a null
		/// credential.
		/// </summary>
		private LoginResponse RespondToCredUILogin(string pin, LoginOption loginOption, IEnumerable<Tuple<string, DecisionType>>
			knownAddressesWithUnlockDecision)
		{
			if (knownAddressesWithUnlockDecision.Count() == 0)
			{
				return new LoginResponse
				{
					Message = "No registered keys nearby."
				};
			}

			if (string.IsNullOrEmpty(pin))
			{
				return new LoginResponse
				{
					Message = "Please enter your GateKeeper PIN."
				};
			}

			switch (loginOption)
			{
				case LoginOption.FOB:
				case LoginOption.AUTO:
				case LoginOption.CLICK:
					{
						log.Info("[CREDUI LOGIN] PIN enterted, searching for valid credentials");
						var validCredential = state.Settings.GetCredential(pin);
						if (validCredential == null) {
							log.Info("[CREDUI LOGIN] Login failed - no valid keys found for pin");
							return new LoginResponse
							{
								Message = "Invalid PIN or key not found"
							};
						}
						return new LoginResponse
						{
							Credential = validCredential,
							ID = Guid.NewGuid()
						};
					}
			}

			return new LoginResponse
			{
				Message = "Internal error, please contact Example Vendor Support"
			};
		}


		/// <summary>
		/// Each ping also starts or stops the credential provider to match the current login
		/// option. DISABLED and any other option fall through to the password message, and Show
		/// mirrors the enabled flag.
		/// </summary>
		private PingResponse cp_Ping()
		{
			log.Info("GKService.cp_Ping()");
			if (state.Settings.Login == LoginOption.DISABLED)
			{
				if (state.CP.IsStarted)
				{
					state.CP.Stop();
				}
			}
			else
			{
				if (!state.CP.IsStarted)
				{
					state.CP.Start();
				}
			}

			if (state.Settings.Login == LoginOption.AUTO)
			{
				return new PingResponse
				{
					Show = enabled,
					Message = "Auto-Login is enabled."
				};
			}
			else if (state.Settings.Login == LoginOption.CLICK)
			{
				return new PingResponse
				{
					Show = enabled,
					Message = "Touch-Login is enabled."
				};
			}
			else if (state.Settings.Login == LoginOption.FOB)
			{
				return new PingResponse
				{
					Show = enabled,
					Message = "PIN-Login is enabled."
				};
			}

			return new PingResponse
			{
				Show = enabled,
				Message = "Password Login is enabled."
			};
		}

		private void mainTask_Run()
		{
			// Initialised to now so the stats check cannot fire on the very first pass.
			DateTime lastStatsSent = DateTime.Now;

			while (true)
			{
				try
				{
					// Cancellation is checked only at the top of a pass, so a scan or update in
					// progress completes before the loop exits.
					if (ct.IsCancellationRequested)
						break;

					// Sends the statistics once a day, when the hour turns to 18
					if ( ( DateTime.Now.Hour != lastStatsSent.Hour ) && ( DateTime.Now.Hour == 18 ) )
					{
						state.Stats.LoginOption = state.Settings.Login;

						log.Info("Sending stats");

						if (state.Stats.SendStats(new Uri(STATS_URI)))
						{
							log.Info("Stats sent");
						}
						else
						{
							log.Error("Error sending stats");
						}
					}
					lastStatsSent = DateTime.Now;

					// The TIBT adapter is preferred and reopened on every pass. Win10BT is used
					// only when that fails, with a 250 ms pause after opening it. If neither
					// opens, state.BT keeps its previous adapter.
					if (!state.TIBT.IsOpen)
						state.TIBT.Open();

					if (state.TIBT.IsOpen)
					{
						state.BT = state.TIBT;
					}
					else if (state.Win10BT != null)
					{
						if (!state.Win10BT.IsOpen)
						{
							state.Win10BT.Open();
							Thread.Sleep(250);
						}
						state.BT = state.Win10BT;
					}

					if (enabled)
					{
						if (IsKeyRegistered || (pairing != PairMode.None))
						{
							var scanResults = state.BT.Scan();
							foreach (var i in scanResults)
							{
								if (pairing == PairMode.Key)
								{
									log.Info("Scan: " + i.Address.ToString() + ", " + i.RSSI.ToString());

									// Example: RSSI -50 gives 50 < 55 and is accepted; -60 is
									// rejected and pairing continues on later scans.
									if (Math.Abs(i.RSSI) < 55) // We want to pair only closely located keys (about 2 meters)
									{
										// Pairing ends before the advertisement is classified, so
										// a close advertisement matching no branch ends pairing
										// without storing a key. Only the phone branch with the
										// wrong type or length restores PairMode.Key.
										pairing = PairMode.None;
										string tempAddress = null;

										// Named fobs are identified by their Bluetooth address;
										// firmwarePrompted is reset so the new fob can raise the
										// firmware prompt once.
										if (i.Name == "GKChain" || i.Name == "Halberd")
										{
											state.Settings.PairedKeyIdentity = new KeyIdentity(i.Address);
											tempAddress = i.Address.ToString();
											this.channel.ConnectReadSerialBeep(state.Settings.PairedKeyIdentity.Identity);
											firmwarePrompted = false;
											state.Settings.Save();
											this.retailAllowedDevice = tempAddress;
											// Engine thresholds bracket LockRSSI by 4; for example
											// LockRSSI -70 gives -74 and -66. The 1.5 and 0 are
											// passed unchanged.
											this._engineManager.SetEngineForAddress(tempAddress, state.Settings.LockRSSI - 4, state.Settings.LockRSSI + 4, 1.5, 0)
											.ResetSamples();

											log.Info("Key paired: " + tempAddress);
										}
										else if (i.ManufacturerData != null && i.ManufacturerData.Length == 17 && (i.ManufacturerData[0] == 0x01))
										{
											var hash = Utils.GenerateHash64(i.ManufacturerData);
											tempAddress = hash.ToString();
											state.Settings.PairedKeyIdentity = new KeyIdentity(tempAddress);
											state.Settings.Save();
											this.retailAllowedDevice = tempAddress;
											this._engineManager.SetEngineForAddress(tempAddress, state.Settings.LockRSSI - 4, state.Settings.LockRSSI + 4, 1.5, 0)
											.ResetSamples();

											log.Info("IOS paired: " + tempAddress);
										}
										else if ( ( i.ManufacturerData != null ) && i.ManufacturerData[0] == PHONE_MAGIC ) // Added to check if android phone
										{
											var magic = i.ManufacturerData[0];
											var type = i.ManufacturerData[1];
											if (magic == PHONE_MAGIC)
											{
												if (type == 0x01 && i.ManufacturerData.Length == 12) //Android supported device, so get the account id
												{
													// The account id is the eight bytes at offsets 4 to
													// 11 of the 12-byte payload, read in the machine's
													// byte order; its decimal string is the identity.
													var accountId = BitConverter.ToUInt64(i.ManufacturerData, 4);
													state.Settings.PairedKeyIdentity = new KeyIdentity(accountId.ToString());
													tempAddress = accountId.ToString();
												}
												else
												{
													// Other phone payloads restore pairing mode and skip
													// to the next scan result.
													pairing = PairMode.Key;
													continue;
												}

												state.Settings.Save();
												this.retailAllowedDevice = tempAddress;
												this._engineManager.SetEngineForAddress(tempAddress, state.Settings.LockRSSI - 4, state.Settings.LockRSSI + 4, 1.5, 0)
												.ResetSamples();

												log.Info("Key paired: " + tempAddress);
											}
										}
									}
								}
								else if (state.Settings.PairedKeyIdentity != null)
								{
									// Fobs are matched by address, Android phones by account id,
									// and iOS devices by the payload hash compared below.
									if (state.Settings.PairedKeyIdentity.KeyType == GateKeeperKeyType.KEYFOB)
									{
										if (i.Address.ToString() == state.Settings.PairedKeyIdentity.Identity)
										{
											ProcessScanKeyfob(i, i.Address.ToString());
										}
									}
									else if (state.Settings.PairedKeyIdentity.KeyType == GateKeeperKeyType.MOBILE)
									{
										if (i.ManufacturerData != null && i.ManufacturerData.Length == 12 && i.ManufacturerData[0] == PHONE_MAGIC && i.ManufacturerData[1] == 0x01) //Android supported device, so get the account id
										{
											var accountId = BitConverter.ToUInt64(i.ManufacturerData, 4);

											if (accountId.ToString() == state.Settings.PairedKeyIdentity.Identity)
											{
												this.ProcessScanPairId(i, accountId.ToString());
											}
										}
										else if (i.Data != null && i.Data.Length == 29 && i.Data[8] == IPHONE_MAGIC && i.Data[7] == 0x01) //IOS supported device
										{
											iosAddress = i.Address;
                                            iosBattery = i.Data[5];
                                            iosButton = i.Data[6];
										}
										else if (i.ManufacturerData != null && i.ManufacturerData.Length == 17 && i.ManufacturerData[0] == 0x01) //IOS supported device
										{
											var hash = Utils.GenerateHash64(i.ManufacturerData);
											var tempAddress = hash.ToString();
											// On this path motion is always zero; the button and
											// battery come only from a stored 29-byte
											// advertisement.
											var retailButtonPress = 0x00;
											var retailMotionDetected = 0x00;
											byte? retailPhoneBattery = null;

											// Stored values are consumed once and the address is
											// reset to zero, so a stale button press is not fed
											// into a later sample.
											if (i.Address == iosAddress)
											{
												retailButtonPress = iosButton;
												retailPhoneBattery = iosBattery;
												iosAddress = new BTAddress(0);
											}

											if (tempAddress == state.Settings.PairedKeyIdentity.Identity)
											{
												// A new engine is created only when the tracked
												// device changes, so its sample history survives
												// across scans.
												if (this.retailAllowedDevice != tempAddress)
												{
													this.retailAllowedDevice = tempAddress;
													this._engineManager.SetEngineForAddress(tempAddress, state.Settings.LockRSSI - 4, state.Settings.LockRSSI + 4, 1.5, 0);
												}

												this._engineManager.GetEngineForAddress(this.retailAllowedDevice).ProcessSample(new DecisionEngineSample
												{
													RSSI = i.RSSI,
													buttonPress = (byte)retailButtonPress,
													motionDetected = (byte)retailMotionDetected
												});

												if (retailPhoneBattery != null)
												{
													this.battery = new Tuple<DateTime, int>(DateTime.Now, (int)retailPhoneBattery);
												}

												var decision = this._engineManager.GetEngineForAddress(this.retailAllowedDevice).Decision.ToString();
												var avgRSSI = (int)this._engineManager.GetEngineForAddress(this.retailAllowedDevice).AvgRSSI;
												var addr = this.retailAllowedDevice;
												var lnRatio = (int)this._engineManager.GetEngineForAddress(this.retailAllowedDevice).currentLNValue;
												log.Info("IOS scanned: " + addr + " RSSI: " + avgRSSI + " LN Ratio: " + lnRatio + " Motion: " + retailMotionDetected + " Decision: " + decision);
											}
										}
									}
								}
							}

							BTAddress address;
							// Runs only for a fob whose identity parses as an address. Locking is
							// disabled during the connection, the flag is cleared after one
							// attempt, and continue skips the 100 ms sleep.
							if (updateFirmware && state.Settings.PairedKeyIdentity.KeyType == GateKeeperKeyType.KEYFOB && BTAddress.TryParse(state.Settings.PairedKeyIdentity.Identity, out address))
							{
								var lockingWasEnabled = lockingEnabled;
								lockingEnabled = false;

								var device = state.BT.Connect(address, 7000);
								if (device != null)
								{
									updater.Update(state.BT, device, DFUPackageProcessor.ProcessResource());
									device.Disconnect();
								}
								updateFirmware = false;
								lockingEnabled = lockingWasEnabled;
								continue;
							}
						}
					}

					// Paces the loop between passes.
					Thread.Sleep(100);
				}
				catch (Exception e)
				{
					// Errors are logged and the loop keeps running; cancellation is still seen on
					// the next pass.
					log.Error("Error in mainTask", e);
				}
			}
		}

		/// <summary>
		/// Handles fobs and, through ProcessScanPairId, Android phones. It switches the tracked
		/// device and engine when needed, then feeds one sample and logs the engine state. Battery
		/// reading and the firmware prompt follow the sample.
		/// </summary>
		private void ProcessScanKeyfob(BTScanResult i, string tempAddress)
		{
			string address = null;

			var buttonPress = (byte)0x00;
			var motionDetected = (byte)0x00;

			if (retailAllowedDevice != tempAddress)
			{
				if (i.Name == "GKChain" || i.Name == "Halberd")
				{
					address = i.Address.ToString();
					this.retailAllowedDevice = address;
				}
				else if (i.ManufacturerData[0] == PHONE_MAGIC)
				{
					address = tempAddress;
					this.retailAllowedDevice = address;
				}

				this._engineManager.SetEngineForAddress(address, state.Settings.LockRSSI - 4, state.Settings.LockRSSI + 4, 1.5, 0);
			}

			// Samples are processed only once a device is tracked.
			if (retailAllowedDevice != "")
			{
				try
				{
					// The button is byte 2 and the motion byte 3, the latter only for non-phone
					// payloads; a payload too short for these indexes makes the catch leave both
					// at zero.
					buttonPress = i.ManufacturerData[2];

					if (i.ManufacturerData[0] != PHONE_MAGIC)
					{
						motionDetected = i.ManufacturerData[3];
					}
				}
				catch (Exception e)
				{
					buttonPress = 0x00;
					log.Debug("[ProcessScan] Manufacturer Data Not Available" + e.Message);
				}

				this._engineManager.GetEngineForAddress(this.retailAllowedDevice).ProcessSample(new DecisionEngineSample
				{
					RSSI = i.RSSI,
					buttonPress = (byte)buttonPress,
					motionDetected = (byte)motionDetected
				});

				var decision = this._engineManager.GetEngineForAddress(this.retailAllowedDevice).Decision.ToString();
				var avgRSSI = (int)this._engineManager.GetEngineForAddress(this.retailAllowedDevice).AvgRSSI;
				var addr = this.retailAllowedDevice;
				var lnRatio = (int)this._engineManager.GetEngineForAddress(this.retailAllowedDevice).currentLNValue;
				log.Info("GKChain scanned: " + addr + " RSSI: " + avgRSSI + " LN Ratio: " + lnRatio + " Motion: " + motionDetected + " Decision: " + decision);

				ReadBattery(i);

				if (state.Settings.PairedKeyIdentity.KeyType == GateKeeperKeyType.KEYFOB)
				{
					// Raises the firmware-available notification at most once until another fob is
					// paired, since firmwarePrompted is reset only in the fob pairing branch.
					if (!firmwarePrompted && i != null && i.ManufacturerData != null && i.ManufacturerData[1] - 100 < 147)
					{
						firmwarePrompted = true;
						firmwareAvailableNotification = true;
					}
				}
			}
		}

		/// <summary>
		/// Forwards with the account id as the identity, so Android phones share the fob sample
		/// path.
		/// </summary>
		private void ProcessScanPairId(BTScanResult i, string code)
		{
			ProcessScanKeyfob(i, code);
		}

		/// <summary>
		/// Reads again when no reading exists or the last one is over a day old. A failed fob read
		/// leaves battery unchanged, so the read is retried on the next processed sample.
		/// </summary>
		private void ReadBattery(BTScanResult i)
		{
			Tuple<DateTime, int> newBattery;
			var needToReadBattery = false;
			if (battery == null)
			{
				needToReadBattery = true;
			}
			else if ((DateTime.Now - battery.Item1).TotalDays > 1)
			{
				needToReadBattery = true;
			}
			else
			{
				needToReadBattery = false;
			}

			if (needToReadBattery)
			{
				// Fobs are read over a GATT connection with a 6 s timeout; NotImplementedException
				// is ignored silently and other errors are logged, and locking is restored in
				// every case.
				if (state.Settings.PairedKeyIdentity.KeyType == GateKeeperKeyType.KEYFOB)
				{
					var code = i.Address.ToString();

					var lockingWasEnabled = lockingEnabled;
					lockingEnabled = false;

					try
					{
						var device = state.BT.Connect(BTAddress.Parse(code), 6000);
						if (device != null)
						{
							log.Info($"Reading Battery for key: {BTAddress.Parse(code)}");
							var gd = new GKDevice(device);
							newBattery = new Tuple<DateTime, int>(DateTime.Now, (int)gd.ReadBattery());
							gd.Disconnect();

							battery = newBattery;
							log.Info($"Finsihed reading Battery for key: {BTAddress.Parse(code)} - Level: {newBattery.Item2.ToString()}");
						}
					}
					catch (NotImplementedException)
					{
						// do not alert
					}
					catch (Exception e)
					{
						log.Error("Error reading battery", e);
					}

					lockingEnabled = lockingWasEnabled;
				}
				else
				{
					// Phones report their level in manufacturer-data byte 3, so no connection is
					// needed.
					newBattery = new Tuple<DateTime, int>(DateTime.Now, (int)i.ManufacturerData[3]);
					battery = newBattery;
					log.Info($"Finsihed reading Battery for phone. - Level: {newBattery.Item2.ToString()}");
				}
			}
		}

		public HashSet<string> AllowedDevices
		{
			get
			{
				return _allowedDevices;
			}
			set
			{
				_allowedDevices = value;
			}
		}

		/// <summary>
		/// Pending data from the 29-byte iOS advertisement; address zero means none is pending, and
		/// battery starts at 100.
		/// </summary>
		private byte iosButton = 0x00;
        private BTAddress iosAddress = new BTAddress(0);
        private byte iosBattery = 100;

        #region Component Designer generated code
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// These capabilities make the service manager deliver the OnPowerEvent and OnSessionChange
		/// callbacks overridden above.
		/// </summary>
		private void InitializeComponent()
		{
			this.CanHandlePowerEvent = true;
			this.CanHandleSessionChangeEvent = true;
			this.CanPauseAndContinue = true;
			this.CanShutdown = true;
			this.ServiceName = "GKService";
		}
		#endregion
	}
}
