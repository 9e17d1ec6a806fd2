/*
 * Stores one contact's details. Clone copies them into a new profile with a fresh modification
 * time, HasData tells whether any core contact field is filled in, and DisplayName picks a label
 * for lists with fallbacks.
 */
using System;

namespace LittleHelper.Scripts
    {
    public class ContactProfile
        {
        /// <summary>
        /// Copies every data property but keeps DateCreated and stamps LastModified with the
        /// current local time, so the copy reads as just edited. All copied values are immutable
        /// strings or DateTime values, so the copy shares no mutable state with the source.
        /// </summary>
        public ContactProfile Clone()
            {
            return new ContactProfile
                {
                ProfileName = ProfileName,
                ContactNameFull = ContactNameFull,
                CompanyName = CompanyName,
                ContactPerson = ContactPerson,
                BusinessPhone = BusinessPhone,
                Mobile = Mobile,
                EmailAddress = EmailAddress,
                PostalAddress = PostalAddress,
                SuburbLocality = SuburbLocality,
                State = State,
                Postcode = Postcode,
                LicenceClassOrRegistrationType = LicenceClassOrRegistrationType,
                LicenceOrRegistrationNumber = LicenceOrRegistrationNumber,
                DateCreated = DateCreated,
                LastModified = DateTime.Now
                };
            }

        /// <summary>
        /// Only six fields count; a profile with only an address, state, postcode, licence details
        /// or a ProfileName reports false.
        /// </summary>
        public bool HasData()
            {
            return !string.IsNullOrWhiteSpace(ContactNameFull)
                || !string.IsNullOrWhiteSpace(CompanyName)
                || !string.IsNullOrWhiteSpace(ContactPerson)
                || !string.IsNullOrWhiteSpace(BusinessPhone)
                || !string.IsNullOrWhiteSpace(Mobile)
                || !string.IsNullOrWhiteSpace(EmailAddress);
            }

        /// <summary>
        /// Example: ProfileName "", ContactNameFull "   " and CompanyName "North Depot" give "North
        /// Depot". ProfileName defaults to "Default Profile", so the later fallbacks apply only
        /// once it has been cleared.
        /// </summary>
        public string DisplayName
            {
            get
                {
                if (!string.IsNullOrWhiteSpace(ProfileName))
                    return ProfileName;
                if (!string.IsNullOrWhiteSpace(ContactNameFull))
                    return ContactNameFull;
                if (!string.IsNullOrWhiteSpace(CompanyName))
                    return CompanyName;
                return "Unnamed Profile";
                }
            }

        public string ProfileName { get; set; } = "Default Profile";
        public string ContactNameFull { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string ContactPerson { get; set; } = "";
        public string BusinessPhone { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string EmailAddress { get; set; } = "";
        public string PostalAddress { get; set; } = "";
        public string SuburbLocality { get; set; } = "";
        public string State { get; set; } = "";
        public string Postcode { get; set; } = "";
        public string LicenceClassOrRegistrationType { get; set; } = "";
        public string LicenceOrRegistrationNumber { get; set; } = "";
        /// <summary>
        /// Both timestamps use local time, not UTC.
        /// </summary>
        public DateTime DateCreated { get; set; } = DateTime.Now;
        public DateTime LastModified { get; set; } = DateTime.Now;
        }
    }
