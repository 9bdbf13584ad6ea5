/*
 * Defines a five-member enum nested in the partial Main class.
 */
namespace ManKind.Client
{
  public partial class Main
  {
    public enum SpaceViewState
    {
      /// <summary>
      /// As the first member, None equals zero and is the default value.
      /// </summary>
      None,
      Space,
      Leaving,
      Planet,
      Contact,
    }
  }
}
