/*
 * Tracks one cluster migration: its address, outcome fields and message list are
 * JSON-serializable, while three auto-reset wait handles, excluded from JSON, let one thread wait
 * for another to signal a remote node step.
 */
using ProfileUnity.Public.Interfaces.Cluster;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Text.Json.Serialization;

namespace ProfileUnity.Cluster
{
	public class ClusterMigrationStatus : IClusterMigrationStatus, IDisposable
	{
		private readonly List<string> _messages = new List<string>();

		public void AddMessage(string message)
		{
			_messages.Add(message);
		}

		public string Address { get; set; }
		public string AddConfirmKey { get; set; }
		public string ErrorMessage { get; set; }
		public bool Failed { get; set; }
		/// <summary>
		/// A read-only wrapper over the live list, so messages added later still show through it.
		/// </summary>
		public ReadOnlyCollection<string> Messages => _messages.AsReadOnly();

		/// <summary>
		/// Each Set releases a single waiting thread, then the event resets itself.
		/// </summary>
		[JsonIgnore]
		public EventWaitHandle RemoteNodeConfirmedCommunication { get; } = new AutoResetEvent(false);

		[JsonIgnore]
		public EventWaitHandle RemoteNodeConfirmedReadiness { get; } = new AutoResetEvent(false);

		[JsonIgnore]
		public EventWaitHandle RemoteNodeRestarted { get; } = new AutoResetEvent(false);

		public bool RemoteNodeAddedToCluster { get; set; }
		public void Dispose()
		{
			RemoteNodeConfirmedCommunication?.Dispose();
			RemoteNodeConfirmedReadiness?.Dispose();
			RemoteNodeRestarted?.Dispose();
		}
	}
}
