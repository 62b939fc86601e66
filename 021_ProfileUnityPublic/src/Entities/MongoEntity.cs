/*
 * Root base supplying the string Id inherited by ProuEntity and FlexAppStat.
 */
namespace ProfileUnity.Public.Entities;

public class MongoEntity
{
    public string Id { get; set; }
}
