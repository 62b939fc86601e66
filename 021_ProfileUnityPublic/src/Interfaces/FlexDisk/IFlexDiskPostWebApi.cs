using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Certificate;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// Create and update calls. Disk, DiskMirror and VirtualMachine return a task for long-running
    /// work, DiskImport returns the package it created, and Certificate returns a string.
    /// </summary>
    public interface IFlexDiskPostWebApi : IFlexDiskMethodWebApi
    {
        /// <summary>
        /// This will Add users to a disk's access list.
        /// </summary>
        /// <param name="assignment"></param>
        void Assignment(IAssignment assignment);

        /// <summary>
        /// This will cancel the task specified
        /// </summary>
        /// <param name="taskId"></param>
        void CancelTask(string taskId);

        /// <summary>
        /// This will create a FlexDisk based on the state of the sourceDisk.
        /// </summary>
        /// <param name="disk"></param>
        IFlexDiskTask Disk(IDisk<IVirtualMachine, IMount, ILink, IDiskMirror> disk);

        /// <summary>
        /// This will update the specified disk's bucket size
        /// </summary>
        /// <param name="diskId"></param>
        /// <param name="bucketSize"></param>
        void DiskBucketSize(string diskId, int bucketSize);

        /// <summary>
        /// This method will import a disk instance into a Package Package.
        /// </summary>
        /// <param name="diskId"></param>
        FlexAppPackage DiskImport(string diskId);

        /// <summary>
        /// Update a disks lock state
        /// </summary>
        /// <param name="diskId"></param>
        /// <param name="lockState"></param>
        void DiskLockState(string diskId, bool lockState);

        /// <summary>
        /// Update the disk mirrors
        /// </summary>
        /// <param name="diskId"></param>
        /// <param name="diskMirrors"></param>
        IFlexDiskTask DiskMirror(string diskId, IList<IDiskMirror> diskMirrors);

        /// <summary>
        /// This will remove orphaned mounts that are left over from the web service and SRP not being in perfect sync
        /// </summary>
        void ReconcileMounts();

        /// <summary>
        /// Issues a request to attach a session to this FlexDisk server instance.
        /// </summary>
        void RequestSessionAttach();

        /// <summary>
        /// This will insert and update a view credentials host pair
        /// </summary>
        /// <param name="viewCredentialsId"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="viewUsername"></param>
        /// <param name="viewPassword"></param>
        void ViewCredentials(string viewCredentialsId, string host, int port, string viewUsername, string viewPassword);

        /// <summary>
        /// Upsert a virtual center host credentials pair
        /// </summary>
        /// <param name="vcCredentialsId"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="vcUsername"></param>
        /// <param name="vcPassword"></param>
        void VirtualCenter(string vcCredentialsId, string host, int port, string vcUsername, string vcPassword);

        /// <summary>
        /// This will add the user,password, domain for the specified Virtual Center.
        /// </summary>
        /// <param name="vcId"></param>
        /// <param name="hostCredentials"></param>
        void VirtualCenterHostCredentials(string vcId, IHostCredentials hostCredentials);

        /// <summary>
        /// Hazon (aka Windows Virtual View) method to upsert user credentials for a returned list of flex servers
        /// </summary>
        /// <param name="hostCredentials"></param>
        void HorizonHostCredentials(IHorizonCredentials hostCredentials);

        /// <summary>
        /// Import a vm into PFS
        /// </summary>
        /// <param name="virtualMachine"></param>
        IFlexDiskTask VirtualMachine(IVirtualMachine virtualMachine);

        /// <summary>
        /// Add a certificate to the FlexDisk server
        /// </summary>
        /// <param name="cert"></param>
        string Certificate(ICertificate cert);
    }
}
