/*
 * Role entity pairing Active Directory SIDs, configuration ids and permission strings with a
 * priority; the lists and Name start non-null, while Description starts null.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Entities;

public class RolePermission : ProuEntity
{
    public IList<ActiveDirectorySid> ActiveDirectorySids { get; set; } = new List<ActiveDirectorySid>();

    public IList<string> ConfigurationIds { get; set; } = new List<string>();

    public string Description { get; set; }

    public string Name { get; set; } = string.Empty;

    public IList<string> Permissions { get; set; } = new List<string>();

    public int Priority { get; set; }
}
