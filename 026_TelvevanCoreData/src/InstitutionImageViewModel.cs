/*
 * View model for an institution image without its database ID. It converts back to an
 * InstitutionImage entity.
 */
using Telvevan.Core.Enums;

namespace Telvevan.Core.Data
{
    public class InstitutionImageViewModel
    {
        public string InstitutionId { get; set; }
        public InstitutionImageTypeEnum ImageType { get; set; }
        public string ImageStr { get; set; }

        /// <summary>
        /// The entity built here keeps ID at 0, since the view model carries none.
        /// </summary>
        public InstitutionImage GetInstitutionImage(InstitutionImageViewModel viewModel)
        {
            if (viewModel == null)
            {
                return null;
            }
            return new InstitutionImage
            {
                ImageStr = viewModel.ImageStr,
                ImageType = viewModel.ImageType,
                InstitutionId = viewModel.InstitutionId
            };
        }
    }
}
