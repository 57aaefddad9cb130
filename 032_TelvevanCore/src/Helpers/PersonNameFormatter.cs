/*
 * Builds a display name from first and last parts in one of six styles, defaulting to
 * last-comma-first. It then trims leading and trailing commas and spaces, so a missing part leaves
 * no stray separator.
 */
using Telvevan.Core.Enums;
using System;
using System.ComponentModel.DataAnnotations;

namespace Telvevan.Core.Helpers
{
    public class PersonNameFormatter
    {
        public static string Format(string firstName, string lastName, PersonNameStyle nameStyle = PersonNameStyle.Last_First)
        {
            string formattedName = string.Empty;
            switch (nameStyle)
            {
                case PersonNameStyle.Last_First:
                    formattedName = $"{lastName}, {firstName}";
                    break;

                case PersonNameStyle.LastFirst:
                    formattedName = $"{lastName} {firstName}";
                    break;

                case PersonNameStyle.First_Last:
                    formattedName = $"{firstName}, {lastName}";
                    break;

                case PersonNameStyle.FirstLast:
                    formattedName = $"{firstName} {lastName}";
                    break;

                case PersonNameStyle.Last:
                    // The ?? falls back only on null, so an empty lastName yields an empty result
                    // instead of firstName.
                    formattedName = $"{lastName ?? firstName}";
                    break;

                case PersonNameStyle.First:
                    formattedName = $"{firstName ?? lastName}";
                    break;
                default:
                    formattedName = $"{lastName}, {firstName}";
                    break;
            }
            // For Last_First with a null lastName, ", Ann" becomes "Ann". Both parts null give an
            // empty string.
            return formattedName.Trim(new char[] { ',', ' ' });
        }
    }
}
