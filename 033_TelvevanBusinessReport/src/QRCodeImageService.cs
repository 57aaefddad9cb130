/*
 * Declares an empty public class with no members or implemented interfaces.
 */
namespace Telvevan.Business.Report
{
  public class QRCodeImageService
  {
  }
}
