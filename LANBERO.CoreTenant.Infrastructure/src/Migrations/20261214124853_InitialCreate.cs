/*
 * Builds the CoreTenant schema and can remove it again. Up creates roles, organisations and
 * subscription plans first, then the tables whose foreign keys point at them, ending with
 * subscriptions, which need both plans and tenants. Each table except Tenants has a Guid Id key
 * and CreatedOn and LastModifiedOn columns; Tenants holds only Id and Subdomain and shares its Id
 * with a User row. Indexes then enforce unique emails, subdomains, activation codes and reset
 * tokens, one account per user and one membership per user and organisation. Down drops tables
 * with dependants before the tables they reference.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace LANBERO.CoreTenant.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every table and index below is placed in CoreTenant; EnsureSchema creates the schema
            // only when it does not already exist, and Down does not drop it.
            migrationBuilder.EnsureSchema(
                name: "CoreTenant");

            // Organisation has no foreign keys, so it comes first; its Name and Subdomain are
            // nvarchar(max) and carry no index, unlike Tenants.Subdomain.
            migrationBuilder.CreateTable(
                name: "Organisation",
                schema: "CoreTenant",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Subdomain = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    LastModifiedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Organisation", x => x.Id);
                });

            // Role must exist before Permission and User, whose required RoleId columns reference
            // it; Name is nvarchar(max) with no index.
            migrationBuilder.CreateTable(
                name: "Role",
                schema: "CoreTenant",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    LastModifiedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Role", x => x.Id);
                });

            // The name length of 150 and the price precision of 18 with scale 2 match
            // SubscriptionPlanConfiguration; plans reference nothing, so they exist before
            // subscriptions need them.
            migrationBuilder.CreateTable(
                name: "SubscriptionPlans",
                schema: "CoreTenant",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    Price = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    LastModifiedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SubscriptionPlans", x => x.Id);
                });

            // Each permission belongs to exactly one role.
            migrationBuilder.CreateTable(
                name: "Permission",
                schema: "CoreTenant",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    LastModifiedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Permission", x => x.Id);
                    // Cascade: deleting a role also deletes its permissions.
                    table.ForeignKey(
                        name: "FK_Permission_Role_RoleId",
                        column: x => x.RoleId,
                        principalSchema: "CoreTenant",
                        principalTable: "Role",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // User holds the identity that tenants build on: a required Email of up to 256
            // characters and Name of up to 150, plus IsActive and a nullable DeactivatedAt stored
            // as datetime2 without offset.
            migrationBuilder.CreateTable(
                name: "User",
                schema: "CoreTenant",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Email = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    DeactivatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    LastModifiedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_User", x => x.Id);
                    // Restrict: a role still referenced by any user cannot be deleted, unlike the
                    // cascade from roles to permissions.
                    table.ForeignKey(
                        name: "FK_User_Role_RoleId",
                        column: x => x.RoleId,
                        principalSchema: "CoreTenant",
                        principalTable: "Role",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Reset tokens reference users, so this table follows User; Token is limited to 150
            // characters as in PasswordResetTokenConfiguration, and each row stores ExpiresAt and
            // IsUsed.
            migrationBuilder.CreateTable(
                name: "PasswordResetTokens",
                schema: "CoreTenant",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Token = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    IsUsed = table.Column<bool>(type: "bit", nullable: false),
                    CreatedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    LastModifiedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PasswordResetTokens", x => x.Id);
                    // Cascade: deleting a user removes all of that user's reset tokens.
                    table.ForeignKey(
                        name: "FK_PasswordResetTokens_User_UserId",
                        column: x => x.UserId,
                        principalSchema: "CoreTenant",
                        principalTable: "User",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Tenants has no column of its own besides Subdomain; its Id is both the primary key
            // and a foreign key to User, so each tenant is a User row plus a subdomain.
            migrationBuilder.CreateTable(
                name: "Tenants",
                schema: "CoreTenant",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Subdomain = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tenants", x => x.Id);
                    // Cascade: deleting the User row deletes the tenant, which in turn cascades to
                    // that tenant's subscriptions.
                    table.ForeignKey(
                        name: "FK_Tenants_User_Id",
                        column: x => x.Id,
                        principalSchema: "CoreTenant",
                        principalTable: "User",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per user holding credentials and account state: PasswordHash of up to 300
            // characters, an optional salt, an OTPCode of at most 8 characters, lock and
            // activation flags, and a LoginAttempts counter. AccountActivatedOn, EmailNotifiedOn
            // and LastLoginOn use datetimeoffset(3), keeping milliseconds such as 12:00:00.123,
            // while AccountLockedOn keeps the default precision.
            migrationBuilder.CreateTable(
                name: "UserAccount",
                schema: "CoreTenant",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    ActivationCode = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: false),
                    PasswordSalt = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true),
                    OTPCode = table.Column<string>(type: "nvarchar(8)", maxLength: 8, nullable: true),
                    PasswordLocked = table.Column<bool>(type: "bit", nullable: false),
                    EmailNotified = table.Column<bool>(type: "bit", nullable: false),
                    AccountLocked = table.Column<bool>(type: "bit", nullable: false),
                    AccountActivated = table.Column<bool>(type: "bit", nullable: false),
                    LoginAttempts = table.Column<int>(type: "int", nullable: false),
                    AccountActivatedOn = table.Column<DateTimeOffset>(type: "datetimeoffset(3)", nullable: true),
                    AccountLockedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    EmailNotifiedOn = table.Column<DateTimeOffset>(type: "datetimeoffset(3)", nullable: true),
                    LastLoginOn = table.Column<DateTimeOffset>(type: "datetimeoffset(3)", nullable: true),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    LastModifiedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserAccount", x => x.Id);
                    // Cascade: deleting a user deletes the account; the unique UserId index below
                    // keeps the relation one to one.
                    table.ForeignKey(
                        name: "FK_UserAccount_User_UserId",
                        column: x => x.UserId,
                        principalSchema: "CoreTenant",
                        principalTable: "User",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table between users and organisations with its own Id key; the unique index at
            // the end stops the same user and organisation being linked twice.
            migrationBuilder.CreateTable(
                name: "UserOrganisations",
                schema: "CoreTenant",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganisationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    LastModifiedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserOrganisations", x => x.Id);
                    // Cascade from both sides: deleting either the organisation or the user
                    // removes the membership row.
                    table.ForeignKey(
                        name: "FK_UserOrganisations_Organisation_OrganisationId",
                        column: x => x.OrganisationId,
                        principalSchema: "CoreTenant",
                        principalTable: "Organisation",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UserOrganisations_User_UserId",
                        column: x => x.UserId,
                        principalSchema: "CoreTenant",
                        principalTable: "User",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Subscriptions come last because they reference both SubscriptionPlans and Tenants;
            // StartDate is required and EndDate is nullable, both datetime2 without offset.
            migrationBuilder.CreateTable(
                name: "Subscriptions",
                schema: "CoreTenant",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TenantId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PlanId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    StartDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    EndDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    LastModifiedOn = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Subscriptions", x => x.Id);
                    // Cascade: deleting a plan deletes every subscription on it.
                    table.ForeignKey(
                        name: "FK_Subscriptions_SubscriptionPlans_PlanId",
                        column: x => x.PlanId,
                        principalSchema: "CoreTenant",
                        principalTable: "SubscriptionPlans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting a tenant, or the User row it shares its Id with, deletes
                    // the tenant's subscriptions.
                    table.ForeignKey(
                        name: "FK_Subscriptions_Tenants_TenantId",
                        column: x => x.TenantId,
                        principalSchema: "CoreTenant",
                        principalTable: "Tenants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique, so a lookup by token string finds at most one reset row.
            migrationBuilder.CreateIndex(
                name: "IX_PasswordResetTokens_Token",
                schema: "CoreTenant",
                table: "PasswordResetTokens",
                column: "Token",
                unique: true);

            // Not unique: one user can hold several reset tokens at once.
            migrationBuilder.CreateIndex(
                name: "IX_PasswordResetTokens_UserId",
                schema: "CoreTenant",
                table: "PasswordResetTokens",
                column: "UserId");

            // Supports lookups from a role to its permissions and the cascade delete.
            migrationBuilder.CreateIndex(
                name: "IX_Permission_RoleId",
                schema: "CoreTenant",
                table: "Permission",
                column: "RoleId");

            // Indexes on each subscription foreign key support finding a plan's or a tenant's
            // subscriptions.
            migrationBuilder.CreateIndex(
                name: "IX_Subscriptions_PlanId",
                schema: "CoreTenant",
                table: "Subscriptions",
                column: "PlanId");

            // Not unique, so a tenant may have several subscription rows.
            migrationBuilder.CreateIndex(
                name: "IX_Subscriptions_TenantId",
                schema: "CoreTenant",
                table: "Subscriptions",
                column: "TenantId");

            // Subdomain is non-nullable, so the IS NOT NULL filter excludes no row and no two
            // tenants can share a subdomain; a second registration with the same subdomain fails
            // when saved.
            migrationBuilder.CreateIndex(
                name: "IX_Tenants_Subdomain",
                schema: "CoreTenant",
                table: "Tenants",
                column: "Subdomain",
                unique: true,
                filter: "[Subdomain] IS NOT NULL");

            // Email is unique across all users, tenants included, since a tenant's email lives in
            // its User row; a duplicate fails at save.
            migrationBuilder.CreateIndex(
                name: "IX_User_Email",
                schema: "CoreTenant",
                table: "User",
                column: "Email",
                unique: true);

            // Not unique: many users share a role.
            migrationBuilder.CreateIndex(
                name: "IX_User_RoleId",
                schema: "CoreTenant",
                table: "User",
                column: "RoleId");

            // Unique, so an activation code maps to at most one account, which lets a code alone
            // select the account to activate or unlock.
            migrationBuilder.CreateIndex(
                name: "IX_UserAccount_ActivationCode",
                schema: "CoreTenant",
                table: "UserAccount",
                column: "ActivationCode",
                unique: true);

            // A non-unique index on the nullable OTPCode column for lookups by code.
            migrationBuilder.CreateIndex(
                name: "IX_UserAccount_OTPCode",
                schema: "CoreTenant",
                table: "UserAccount",
                column: "OTPCode");

            // Unique: each user has at most one account row.
            migrationBuilder.CreateIndex(
                name: "IX_UserAccount_UserId",
                schema: "CoreTenant",
                table: "UserAccount",
                column: "UserId",
                unique: true);

            // Covers lookups by organisation; lookups by user use the composite index below, whose
            // leading column is UserId.
            migrationBuilder.CreateIndex(
                name: "IX_UserOrganisations_OrganisationId",
                schema: "CoreTenant",
                table: "UserOrganisations",
                column: "OrganisationId");

            // Unique pair: a user joins an organisation at most once, so adding an existing
            // membership fails at save.
            migrationBuilder.CreateIndex(
                name: "IX_UserOrganisations_UserId_OrganisationId",
                schema: "CoreTenant",
                table: "UserOrganisations",
                columns: new[] { "UserId", "OrganisationId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables holding foreign keys are dropped first: reset tokens, permissions,
            // subscriptions, accounts and memberships.
            migrationBuilder.DropTable(
                name: "PasswordResetTokens",
                schema: "CoreTenant");

            migrationBuilder.DropTable(
                name: "Permission",
                schema: "CoreTenant");

            migrationBuilder.DropTable(
                name: "Subscriptions",
                schema: "CoreTenant");

            migrationBuilder.DropTable(
                name: "UserAccount",
                schema: "CoreTenant");

            migrationBuilder.DropTable(
                name: "UserOrganisations",
                schema: "CoreTenant");

            // SubscriptionPlans can go once Subscriptions is gone.
            migrationBuilder.DropTable(
                name: "SubscriptionPlans",
                schema: "CoreTenant");

            // Tenants must go before User because its Id references User.
            migrationBuilder.DropTable(
                name: "Tenants",
                schema: "CoreTenant");

            // Organisation can go once UserOrganisations is dropped.
            migrationBuilder.DropTable(
                name: "Organisation",
                schema: "CoreTenant");

            migrationBuilder.DropTable(
                name: "User",
                schema: "CoreTenant");

            // Role is dropped last because User and Permission referenced it.
            migrationBuilder.DropTable(
                name: "Role",
                schema: "CoreTenant");
        }
    }
}
