/*
 * A read-only add-on view that exposes its parent CAddOn, its current file and its Id.
 */
using Dratavo.AddOns;

namespace Dratavo.FenlaLia.Common
{
  public interface IAddOn
  {
    CAddOn ParentAddOn { get; }
    CAddOnFile CurrentFile { get; }
    int Id { get; }
  }
}
