using ProfileUnity.Public.Attributes;



namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// Values are explicit 0 to 6, so adding a mode mid-list would not shift the others. NamedUser
    /// = 0 is the default.
    /// </summary>
    public enum LicenseModeType
    {
        [EnumDescription(Name = "Named User", Description = "")]
        NamedUser = 0,
        [EnumDescription(Name = "Machine", Description = "")]
        Machine = 1,
        [EnumDescription(Name = "Concurrent User", Description = "")]
        ConcurrentUser = 2,
        [EnumDescription(Name = "Trial", Description = "")]
        Trial = 3,
        [EnumDescription(Name = "Legacy", Description = "")]
        Legacy = 4,
        [EnumDescription(Name = "Amazon", Description = "")]
        Amazon = 5,
        [EnumDescription(Name = "Calculate Only", Description = "")]
        CalculateOnly = 6,
        Named = NamedUser, User = NamedUser, ByMachine = Machine, Concurrent = ConcurrentUser,
        Evaluation = Trial, Aws = Amazon, AmazonWebService = Amazon
    }
}
