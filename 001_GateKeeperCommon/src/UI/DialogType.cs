namespace GateKeeper.Common.UI {
  /// <summary>
  /// The icon a dialog shows.
  /// </summary>
  public enum DialogType {
    Error,
    Info,
    Success,
    Warning
  }

  /// <summary>
  /// The buttons a dialog offers.
  /// </summary>
  public enum DialogButtons {
    OKCancel,
    SkipOK,
    YesNo
  }
}
