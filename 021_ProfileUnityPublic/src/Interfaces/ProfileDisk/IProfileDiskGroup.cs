/*
 * One group assignment, made up of a Name string and a Sid string.
 */
namespace ProfileUnity.Public.Interfaces.ProfileDisk
{
    public interface IProfileDiskGroup
    {
        string Name { get; set; }

        string Sid { get; set; }
    }
}
