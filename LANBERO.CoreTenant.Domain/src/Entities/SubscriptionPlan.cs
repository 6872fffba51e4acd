/*
 * Describes a named plan with a decimal price, created active with a new Guid; no member here
 * changes the price or clears IsActive afterwards.
 */
using System;

using LANBERO.Domain.Entities;

namespace LANBERO.CoreTenant.Domain.Entities;

public class SubscriptionPlan : DomainEntity
{
    public string Name { get; private set; }
    public decimal Price { get; private set; }
    public bool IsActive { get; private set; }

    public SubscriptionPlan(string name, decimal price)
    {
        Id = Guid.NewGuid();
        Name = name;
        Price = price;
        IsActive = true;
    }

    private SubscriptionPlan() { }
}
