using System;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.BackOffice.Domain.Entities
{
    /// <summary>
    /// Represents a BackOffice user with tenant-specific access, extending the base User entity.
    /// </summary>
    /// <remarks>
    /// This class inherits from the `User` entity and is designed to work in multi-tenant environments. 
    /// It includes a `TenantId` property to ensure proper tenant isolation when interacting with tenant-specific data.
    /// The `Create` static factory method can be used to initialize a new instance with tenant-specific logic.
    /// </remarks>
    public class BackOfficeUser : User
    {
        /// <summary>
        /// Gets the identifier of the tenant associated with this instance.
        /// </summary>
        /// <remarks>
        /// This property is used in multi-tenant applications to isolate data and operations by tenant.
        /// It is immutable and can only be set within the scope of the class (e.g., during initialization).
        /// </remarks>
        public Guid TenantId { get; private set; }

        /// <summary>
        /// Private, so the only shown way to build an instance is Create. Nothing outside this
        /// class can skip setting TenantId.
        /// </summary>
        private BackOfficeUser() : base() { }

        public static BackOfficeUser Create(
            Guid tenantId,
            string email,
            string name,
            string passwordHash,
            Guid roleId,
            Guid organisationId)
        {
            // TenantId has a private setter, so it must be set here, inside the class. No other
            // shown member changes it after this.
            var backOfficeUser = new BackOfficeUser { TenantId = tenantId };
            
            // Initialize comes from User, so the base fields are filled only after TenantId is
            // set.
            backOfficeUser.Initialize(email, name, passwordHash, roleId, organisationId);

            return backOfficeUser;
        }
    }
}
