namespace Garmerio.API.Models.Ingest
{
    /// <summary>
    /// One row of a member import (CSV headers are these names) or one Okta profile.
    /// </summary>
    public class IngestMember
    {
        public string ExternalId { get; set; }
        public string UserId { get; set; }
        public string EmailAddress { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Title { get; set; }
        public string Department { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ManagerId { get; set; }
    }
}
