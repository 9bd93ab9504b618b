/*
 * Runs admit and then show, and calls rollback and rethrows if either one throws.
 */
namespace Lorrolor.Desktop;

internal static class WindowAdmission
{
  public static void Show(Action admit, Action show, Action rollback)
  {
    try
    {
      admit();
      show();
    }
    catch
    {
      rollback();
      throw;
    }
  }
}
