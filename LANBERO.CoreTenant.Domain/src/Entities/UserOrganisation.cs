/*
 * Join entity pairing a user id with an organisation id, each with a navigation property; its
 * setters are public and its constructor assigns no Id.
 */
using System;

namespace LANBERO.CoreTenant.Domain.Entities;

public class UserOrganisation : LANBERO.Domain.Entities.DomainEntity
{
    public Guid UserId { get; set; }
    public User User { get; set; }

    public Guid OrganisationId { get; set; }
    public Organisation Organisation { get; set; }

    public UserOrganisation(Guid userId, Guid organisationId)
    {
        UserId = userId;
        OrganisationId = organisationId;
    }
    private UserOrganisation() { /* For EF Core */ }
}
