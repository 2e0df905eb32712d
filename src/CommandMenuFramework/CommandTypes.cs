using System;

namespace BelsaTra.GarmeRix.CommandMenuFramework {
  /// <summary>
  /// Where a command menu item shows; the first section sorts by the value, higher first.
  /// </summary>
  [Flags]
  public enum CommandTypes {
    Default = 0,
    Inline = 1,
    Special = 2,
    FirstSection = 4,
    Overlay = 8,
    OverlayWithLimit = 16
  }

  /// <summary>
  /// How many related items a command menu item needs to show.
  /// </summary>
  public enum FilterModes {
    Any,
    Single,
    Multiple
  }
}
