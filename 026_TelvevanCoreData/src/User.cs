/*
 * Maps a user row in the user table and turns it into a UserViewModel. The institution list is
 * held only in memory: NotMapped and Computed keep it out of the mapping and out of writes, while
 * InstitutionId is the stored column. The constructor starts the list empty, so a newly built user
 * has no null list.
 */
using Telvevan.Core;
using Telvevan.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Dapper.Contrib.Extensions;

namespace Telvevan.Core.Data
{
    [System.ComponentModel.DataAnnotations.Schema.Table("user")]
    public class User
    {
        public User()
        {
            // Start with an empty list so that callers can add to it without a null check.
            this.Institution = new List<Institution>();
        }
        [System.ComponentModel.DataAnnotations.Key]
        public int ID { get; set; }
        public string Account { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string RoleCode { get; set; }
        public string ExtendID { get; set; }
        /// <summary>
        /// 使用多机构字段后，废弃掉该字段
        /// </summary>
        [NotMapped]
        [Computed]
        public List<Institution> Institution { get; set; }
        /// <summary>
        /// The stored institution column, kept apart from the in-memory Institution list.
        /// </summary>
        public string InstitutionId { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime UpdateTime { get; set; }
        public string ImageString { get; set; }

        public string ImagePath { get; set; }

        public bool IsValid { get; set; }

        public string ESPassID { get; set; }

        /// <summary>
        /// Fills both Password and Password2 from the one stored password. It replaces a null
        /// institution list with an empty one and formats both times as yyyy-MM-dd HH:mm:ss
        /// strings.
        /// </summary>
        public UserViewModel ToUserViewModel()
        {
            // The delete, reset and edit permission flags are all set to true here, so callers
            // that need to restrict them must change them afterwards.
            var model = new UserViewModel
            {
                ID = this.ID,
                Account = this.Account,
                Name = this.Name,
                Password = this.Password,
                Password2 = this.Password,
                RoleCode = this.RoleCode,
                ExtendID = this.ExtendID,
                InstitutionId = this.InstitutionId,
                Institution = this.Institution ?? new List<Institution>(),
                CreateTime = this.CreateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                UpdateTime = this.UpdateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                ImageString = ImageString,
                ImagePath = ImagePath,
                IsValid = IsValid,
                ESPassID = ESPassID,
                IsCanExecutedDelete = true,
                IsCanExectedReset = true,
                IsCanExectedEdit = true
            };
            return model;
        }

    }
}
