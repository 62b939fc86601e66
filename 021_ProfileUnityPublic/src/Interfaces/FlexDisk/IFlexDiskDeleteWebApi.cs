/*
 * Groups the FlexDisk delete calls, one per resource kind, each addressed by the ids it needs.
 */
namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    public interface IFlexDiskDeleteWebApi : IFlexDiskMethodWebApi
    {
        void Assignment(string diskId, string assigneeSid);

        /// <summary>
        /// Disk and Mirror return a task that can be followed; every other delete here returns
        /// nothing.
        /// </summary>
        IFlexDiskTask Disk(string diskId);

        void Link(string diskId, string linkId);

        IFlexDiskTask Mirror(string diskId, string mirrorId);

        void Mount(string diskId, string mountId);

        void Task(string taskId);

        void VirtualCenter(string vcId);

        void VirtualCenterHostCredentials(string vcId);

        void HorizonHostCredentials(string horizonId);
    }
}
