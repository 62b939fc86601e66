/*
 * Plain holder pairing an integer index with two Base64 strings.
 */
namespace ProfileUnity.Public.Entities;

public class IndexIcoPng
{
    public int Index;
    public string Base64Icon;
    public string Base64Png;
}
