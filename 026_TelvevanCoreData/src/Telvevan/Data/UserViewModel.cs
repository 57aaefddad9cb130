/*
 * View model for listing and editing a user. It carries account fields, role, signature image
 * data, permission flags and the list of institutions the user belongs to.
 */
using System.Collections.Generic;
using System.Linq;
namespace Telvevan.Data
{
    public class UserViewModel
    {

        /// <summary>
        /// Starts with an empty institution list, so InstitutionNams has no null list to guard
        /// against. All three action flags start enabled.
        /// </summary>
        public UserViewModel()
        {
            Institution = new List<Core.Institution>();
            IsCanExecutedDelete = true;
            IsCanExectedReset = true;
            IsCanExectedEdit = true;
        }
        public int ID { get; set; }

        public string Account { get; set; }

        public string Name { get; set; }
        public string Password { get; set; }

        public string Password2 { get; set; }

        public string RoleCode { get; set; }

        public string RoleName { get; set; }

        public string ExtendID { get; set; }

        public string CreateTime { get; set; }

        public string UpdateTime { get; set; }

        public string ComfirmPassword { get; set; }

        /// <summary>
        /// Returns true when ImageString is non-empty and false when it is null or empty.
        /// </summary>
        public bool IsNotHasSignatureImage
        {
            get
            {
                return !string.IsNullOrEmpty(ImageString);
            }

        }

        public string ImageString
        {
            get;
            set;
        }
        public string ImagePath { get; set; }


        public List<Core.Institution> Institution { get; set; }

        public string InstitutionId { get; set; }

        public bool IsCanExecutedDelete { get; set; }
        public bool IsCanExectedReset { get; set; }

        public bool IsCanExectedEdit { get; set; }

        public bool IsValid { get; set; }

        public string ESPassID { get; set; }

        /// <summary>
        /// Joins each institution's IssueTo with commas and no spaces. For two institutions issued
        /// to "A" and "B", the result is "A,B". It returns an empty string when the list is null or
        /// empty.
        /// </summary>
        public string InstitutionNams
        {
            get
            {
                string institutionNames = string.Empty;
                if (Institution != null && Institution.Count > 0)
                {
                    institutionNames = string.Join(",", Institution.Select(p => p.IssueTo));
                }
                return institutionNames;
            }

        }
    }
}
