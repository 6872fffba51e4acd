/*
 * Models a named role that owns a list of permissions. Create gives a new Guid and an empty list,
 * and AddPermission appends as given, so adding the same permission twice lists it twice and its
 * RoleId is not compared with this role.
 */
using System;
using System.Collections.Generic;
using LANBERO.Domain.Entities;

namespace LANBERO.CoreTenant.Domain.Entities;

public class Role : DomainEntity
{
    public string Name { get; private set; }
    public List<Permission> Permissions { get; private set; } = new();

    private Role() { /* For EF Core */ }

    public static Role Create(string name)
    {
        return new Role
        {
            Id = Guid.NewGuid(),
            Name = name
        };
    }

    public void AddPermission(Permission permission)
    {
        Permissions.Add(permission);
    }
}
