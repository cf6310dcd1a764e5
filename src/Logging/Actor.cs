/*
 * Names seven parties, Customer through System, as enum values numbered from zero.
 */
namespace Jalviren.Connector.Logging;

public enum Actor
{
    Customer,
    Shop,
    Connector,
    Scheduler,
    Webhook,
    Operator,
    System
}
