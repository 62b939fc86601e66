/*
 * Plain holder for one directory security identifier, its name and class.
 */
namespace ProfileUnity.Public.Entities
{
    public class ActiveDirectorySid
    {
        public string Sid { get; set; }
        public string Name { get; set; }
        public string Class { get; set; }
    }
}
