using System.Collections.Generic;

namespace BelsaTra.GarmeRix.CommandMenuFramework {
  /// <summary>
  /// Implemented by the host to decide whether a command menu item shows for the related items.
  /// </summary>
  public interface IItemFilter {
    bool PassRelatedItems(List<object> relatedItems);

    bool PassItem(object item);
  }
}
