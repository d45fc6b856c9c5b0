/*
 * Pairs a SKU string, empty by default, with a dimmed flag.
 */
namespace ElveZo
{
  public class ItemCloud
  {
    public string SKU = "";
    public bool IsDimmed;
  }
}
