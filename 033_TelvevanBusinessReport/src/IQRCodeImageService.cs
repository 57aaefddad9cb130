/*
 * Declares rendering string content to a string or a System.Drawing Image.
 */
using System.Drawing;

namespace Telvevan.Business.Report
{
  public interface IQRCodeImageService
  {
    string GetImageFile(string content);

    Image GetImage(string content);
  }
}
