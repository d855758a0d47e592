/*
 * Defines the response shape for the start-up values and the input used to write them.
 * GetInitApiResponseModel copies each field from an Init entity in its constructor, and
 * UpsertInitDto carries the four editable fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Symero.Apart.Domain.Init;

namespace Symero.Apart.Services.SuperAdminServices.Init.Models
{
    public class GetInitApiResponseModel
    {

        /// <summary>
        /// Reads data without a null check, so callers must pass a loaded entity, as InitService
        /// does after finding or creating one.
        /// </summary>
        public GetInitApiResponseModel(Domain.Init.Init data)
        {
            AppVersion = data.AppVersion;
            SupportPhone= data.SupportPhone;
            SupportLink= data.SupportLink;
            WebsiteLink= data.WebsiteLink;
            CreatedAtUtc= data.CreatedAtUtc;
            UpdatedAtUtc= data.UpdatedAtUtc;
        }
        public string AppVersion { get; set; }
        public string SupportPhone { get; set; }
        public string SupportLink { get; set; }
        public string WebsiteLink { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        /// <summary>
        /// Nullable, so a row that has been created but not yet updated reports no update time.
        /// </summary>
        public DateTime? UpdatedAtUtc { get; set; }


    }
    /// <summary>
    /// Holds no timestamps; the service sets CreatedAtUtc and UpdatedAtUtc itself.
    /// </summary>
    public class UpsertInitDto
    {
        
        public string AppVersion { get; set; }
        
        public string SupportPhone {get;set;}
        
        public string SupportLink { get; set; }
        
        public string WebsiteLink { get; set; }


    }
}
