namespace BelsaTra.GarmeRix.CommandMenuFramework {
  /// <summary>
  /// A menu item whose sub items are the states of one entry (such as add / remove): each shows by
  /// its own filter, and runs on the related items of the entry.
  /// </summary>
  public class CommandMenuItemMultiStates : CommandMenuItem {
    protected override void OnLoaded() {
      base.OnLoaded();

      foreach (var state in Children) {
        if (state.Command != null && !(state.Command is WrapperCommand)) {
          state.Command = new WrapperCommand(state.Command, this);
        }
      }
    }
  }
}
