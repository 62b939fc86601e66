namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// IFlexWebApi interface
    /// </summary>
    public interface IFlexDiskWebApi
    {
        /// <summary>
        /// FlexDisk Managment Api Delete Method
        /// </summary>
        IFlexDiskDeleteWebApi Delete { get; }

        /// <summary>
        /// FlexDisk Management Api GET Method
        /// </summary>
        IFlexDiskGetWebApi Get { get; }

        /// <summary>
        /// Flex Disk Management Api POST Method
        /// </summary>
        IFlexDiskPostWebApi Post { get; }
    }
}
