/*
 * Maps the institution_image table, where each row stores one image string of a given type for an
 * institution. It converts a row to InstitutionImageViewModel, which drops the ID.
 */
using Dapper.Contrib.Extensions;
using Telvevan.Core.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// Fully qualified because Dapper.Contrib.Extensions, imported above, also defines a Table
    /// attribute.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Table("institution_image")]
    public class InstitutionImage
    {
        /// <summary>
        /// ExplicitKey tells Dapper.Contrib the caller supplies ID instead of the database
        /// generating it.
        /// </summary>
        [ExplicitKey]
        [System.ComponentModel.DataAnnotations.Key]
        public int ID { get; set; }

        public string InstitutionId { get; set; }
        public InstitutionImageTypeEnum ImageType { get; set; }
        public string ImageStr { get; set; }

        /// <summary>
        /// Reads only the argument, not this instance; null in gives null out.
        /// </summary>
        public InstitutionImageViewModel GetInstitutionImageViewModel(InstitutionImage institutionImage)
        {
            if (institutionImage == null)
            {
                return null;
            }

            return new InstitutionImageViewModel
            {
                ImageStr = institutionImage.ImageStr,
                InstitutionId = institutionImage.InstitutionId,
                ImageType = institutionImage.ImageType
            };
        }

    }
}
