/*
 * Field search with a regex pattern and its options, both as strings.
 */
namespace ProfileUnity.Public.Interfaces.Database
{
    public interface IRegexFieldSearch : IMongoFieldSearch
    {
        string RegexOptions { get; set; }
        string RegexPattern { get; set; }
    }
}
