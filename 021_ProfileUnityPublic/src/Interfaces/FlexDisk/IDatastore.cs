using System;
using System.ComponentModel.DataAnnotations;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// Capacity and FreeSpace are unsigned byte counts, so their difference gives used space and
    /// needs no negative check.
    /// </summary>
    public interface IDatastore
    {
        /// <summary>
        /// The,name,of,the,datastore.,This is the,name,shown,in,vCenter
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// The,total,storage,capacity,of,the,datastore,in,bytes
        /// </summary>
        ulong Capacity { get; set; }

        /// <summary>
        /// The,free,space,available,on,the,datastore,in,bytes
        /// </summary>
        ulong FreeSpace { get; set; }

        /// <summary>
        /// The,managed,object,reference,of,the,datastore.,Console,only.,If,no,value,is,given,a,datastore,from,Microsoft's,GetDatastores()
        /// </summary>
        string MoRef { get; set; }

        /// <summary>
        /// The,parent,Datacenter's,MoRef
        /// </summary>
        string DcMoRef { get; set; }

        /// <summary>
        /// VC,url‐,to,get,to,the,datastore.,Console,only.,Will,be,the,path,to,the,datastore,in,Microsoft's,GetDatastores()
        /// </summary>
        string Url { get; set; }

        /// <summary>
        /// VMFS,or NFS.,Console,only.,"If,no,value",will,be,empty,for,Microsoft's,GetDatastores()
        /// </summary>
        string Type { get; set; }

        /// <summary>
        /// Resolved,FQDN,or IP address of,the,VC,the,datastore,is,on.,Console,only.
        /// </summary>
        string VirtualCenterHost { get; set; }

        /// <summary>
        /// The VcId of,the,VC,the,datastore is on.,Console,only.
        /// </summary>
        string VirtualCenterId { get; set; }
    }
}
