namespace GateKeeper.Common.UI {
  /// <summary>
  /// The icon a dialog shows.
  /// </summary>
  public enum DialogType {
    Error,
    Info,
    Success,
    Warning,
    // The retail line's names (036, 038); the oldest named the plain dialog after its buttons.
    ERROR = Error,
    INFO = Info,
    INFORMATION = Info,
    SUCCESS = Success,
    WARNING = Warning,
    Ok = Info,
    OkCancel = Info,
    Single = Info
  }

  /// <summary>
  /// The buttons a dialog offers.
  /// </summary>
  public enum DialogButtons {
    OKCancel,
    SkipOK,
    YesNo,
    // The retail line's names (036, 038).
    OKSkip = SkipOK,
    YESNO = YesNo
  }
}
