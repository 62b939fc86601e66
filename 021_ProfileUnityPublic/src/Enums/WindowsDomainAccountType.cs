/*
 * Serializable names for well-known Windows domain account and group relative IDs, such as
 * Administrator 500 and DomainAdmins 512. The members are not in numeric order: 553 comes before
 * 522.
 */
using System;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum WindowsDomainAccountType
    {
        Administrator = 500,
        Guest = 501,
        Krbtgt = 502,
        DomainAdmins = 512,
        DomainUsers = 513,
        DomainGuests = 514,
        DomainComputers = 515,
        DomainControllers = 516,
        CertPublishers = 517,
        SchemaAdmins = 518,
        EnterpriseAdmins = 519,
        GroupPolicyCreatorOwners = 520,
        RasAndIasServers = 553,
        CloneableDomainControllers = 522
    }
}
