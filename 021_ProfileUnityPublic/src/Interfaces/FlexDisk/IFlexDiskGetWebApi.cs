using ProfileUnity.Public.Entities;
using System.Collections.Generic;
using System.Net;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// Flex Web Service Disk Management(DM) Get Api
    /// </summary>
    public interface IFlexDiskGetWebApi : IFlexDiskMethodWebApi
    {
        /// <summary>
        /// Returns a paginated list of all the assignee(name)s in the system
        /// </summary>
        /// <param name="resultsFilter">An instance containing the criteria for the owning Disks to filter by</param>
        /// <returns> A list of assignee(name)s available in the system</returns>
        IList<IAssignee> AllAssignees(IResultsFilter resultsFilter);

        /// <summary>
        /// Returns a list of all the vmDatastores that the specified disk belongs
        /// </summary>
        /// <param name="vcId"></param>
        /// <returns>A list of assignee(name)s available in the system</returns>
        IList<IDatastore> AllDatastores(string vcId = null);

        /// <summary>
        /// This method returns a list of the applications currently in use by the FlexDisk server.
        /// The Prou CLient Service will periodically retrieves our estimation of the applications used
        /// and reports to the FlexDisk indicating which ones are being used.
        /// </summary>
        /// <returns></returns>
        IList<IApplicationInUse> Applications(IResultsFilter resultsFilter);

        /// <summary>
        /// Returns a paginated list of assignee(name)s owning the specified disk
        /// </summary>
        /// <param name="diskId">diskId represents the ID of the disk that has the name to remove</param>
        /// <param name="resultsFilter">An instance containing the criteria for the owning Disks to filter by</param>
        /// <returns>A list of assignee(name)s owning the specified disk</returns>
        IList<IAssignee> Assignees(string diskId, IResultsFilter resultsFilter = null);

        /// <summary>
        /// Retrives a vmDataAtore that the correspondingd disk has access to on it's Hyper Visior.
        /// </summary>
        /// <returns></returns>
        IList<IDatastore> Datastores(string hostId);


        /// <summary>
        /// Returns the Disk for the specified ID
        /// </summary>
        /// <param name="diskId">diskId represents the ID of the disk that you want to retrieve</param>
        /// <returns>A specified Disk instance</returns>
        IDisk<IVirtualMachine, IMount, ILink, IDiskMirror> Disk(string diskId);

        /// <summary>
        /// Returns a DiskInfo object containing the total count of disks in the system
        /// </summary>
        /// <param name="kind">"system,archived,pfs/goldimage,managedgoldimage" or leave empty/null for all</param>
        /// <returns></returns>
        IDiskInfo DiskInfo(string kind = null);

        /// <summary>
        /// Returns a paginated list of Disks that are in the system
        /// </summary>
        /// <param name="resultsFilter">An instance containing the criteria for the Disks to filter by</param>
        /// <returns> A list of disks available in the system</returns>
        IList<IDisk<IVirtualMachine, IMount, ILink, IDiskMirror>> Disks(IResultsFilter resultsFilter, string kind = null);

        /// <summary>
        /// This method returns a list of Disks matching the given search criteria
        /// </summary>
        /// <param name="resultsFilter">An instance containing the criteria for the Disks to filter by</param>
        /// <param name="fields">The fields to search Disks by</param>
        /// <param name="values">The search values to match the fields with</param>
        /// <param name="kind">"system,archived,pfs/goldimage,managedgoldimage"</param>
        /// <param name="totalCount"></param>
        /// <returns></returns>
        IList<IDisk<IVirtualMachine, IMount, ILink, IDiskMirror>> DiskSearch(IResultsFilter resultsFilter, IList<string> fields, IList<string> values, string kind, out int totalCount);

        /// <summary>
        /// Returns a paginated list of Events that have Occurred
        /// </summary>
        /// <param name="resultsFilter">An instance containing the criteria for the Events to filter by</param>
        /// <param name="startTime">start,time,represented,as a,decimal,value,and,a,max of,3,significant,digits,for,milliseconds.Collects,events,since,this,timestamp.Defaults,to,flexdisk,service,startup,time</param>
        /// <param name="totalCount"></param>
        /// <returns>A list of Events available in the system</returns>
        IList<IEvent> Events(IResultsFilter resultsFilter, System.DateTime startTime, out int totalCount);

        /// <summary>
        /// This method returns a list of flexdisk version 7,Events matching the given search criteria
        /// </summary>
        /// <param name="resultsFilter">An instance containing the criteria for the Events to filter by</param>
        /// <param name="startTime">
        /// start,time,represented,as a,decimal,value,and,a,max of,3,significant,digits,for,milliseconds.Collects,events,since,this,timestamp.Defaults,to,flexdisk,service,startup,time
        /// </param>
        /// <param name="fields">The fields to search Events by</param>
        /// <param name="values">The search values to match the fields with</param>
        /// <returns></returns>
        IList<IEvent> EventSearch(IResultsFilter resultsFilter, System.DateTime startTime, IList<string> fields, IList<string> values);

        /// <summary>
        /// External,configuration, for,Flex Disk.,This,value,is,connection,related,allowing,the,options,for,agent,operations,on,Flex Disk.
        /// </summary>
        /// <returns></returns>
        IFlexDiskConfig FlexDiskConfig();

        /// <summary>
        /// Retrieves the hosts that the corresponding disk has access to on it's Hyper Visior.
        /// </summary>
        /// <returns></returns>
        IList<IHost> Hosts();

        /// <summary>
        /// Retrieves the links that the this FlexDisk has accessible by users
        /// </summary>
        /// <param name="diskId"></param>
        /// <param name="resultsFilter"></param>
        /// <returns></returns>
        IList<ILink> Links(string diskId, IResultsFilter resultsFilter);

        /// <summary>
        /// Gets the Link Info
        /// </summary>
        /// <param name="diskId"></param>
        /// <returns></returns>
        ILinkInfo LinksInfo(string diskId);

        /// <summary>
        /// This method returns the total count of all the active mounts in the FlexDisk
        /// </summary>
        /// <returns></returns>
        IMountInfo MountInfo();

        /// <summary>
        /// This method returns a list of the mounts currently connected to the FlexDisk server
        /// </summary>
        /// <param name="resultsFilter">An instance containing the criteria to filter mounts by</param>
        /// <param name="totalCount"> the total count of records matching the results filter results</param>
        /// <returns></returns>
        IList<IMount> Mounts(IResultsFilter resultsFilter, out int totalCount);

        /// <summary>
        /// This method returns all names(including groups namesm etc) on FlexDisk server
        /// </summary> 
        /// <returns></returns>
        IList<IPool> Pools();

        /// <summary>
        /// Returns a paginated list of tasks that have processed through the FlexDisk server.
        /// </summary>
        /// <param name="resultsFilter"></param>
        /// <returns></returns>
        IList<IFlexDiskTask> Tasks(IResultsFilter resultsFilter);

        /// <summary>
        /// Retrieves the host credentials for the current view session - if applicable. The recommended major api version is 14 for View session management.
        /// </summary>
        /// <returns></returns>
        IViewCredentials ViewCredentials();

        /// <summary>
        /// Virtual,Center,host,credentials.,Returns,correponding,FlexDisk Virtual Center ID host credential pair.
        /// </summary>
        /// <param name="vcId"></param>
        /// <returns></returns>
        IHostCredentials VirtualCenterHostCredentials(string vcId);

        /// <summary>
        /// Represents ALL Virtual Centers defined in our FlexDisk instance.
        /// </summary>
        /// <param name="hideFlexDiskManagement">Indicates if the the current session being requested has permissions to manage the Virtual Center being returned</param>
        /// <returns></returns>
        IList<IVcCredentials> VirtualCenters(bool hideFlexDiskManagement = false);

        /// <summary>
        /// List of Horizon credential entries; the flag works like the one in VirtualCenters.
        /// </summary>
        IList<IHorizonCredentials> HorizonCredentials(bool hideFlexDiskManagement = false);

        /// <summary>
        /// VM,lists,all,active,virtual machines,attached to disks.
        /// </summary>
        /// <returns></returns>
        IList<IVirtualMachine> Vms();

        /// <summary>
        /// Returns the session cookie of the web session, for reuse on later requests.
        /// </summary>
        Cookie WebSession();
    }
}
