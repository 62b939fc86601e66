using NSubstitute;
using ProfileUnity.Maintenance;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Tests.Maintenance
{
    public class MaintenanceManagerTests
    {
        [Fact]
        public void AFailedTaskRunsStoppedAndStillBringsTheStateBackAndReportsTheFailure()
        {
            var maintenanceManager = new MaintenanceManager(Substitute.For<ILogManager>());
            var states = new List<ManagerState>();
            maintenanceManager.StateChange += (_, state) => states.Add(state);
            ManagerState stateDuringTask = default;
            bool? reported = null;

            Assert.Throws<InvalidOperationException>(() => maintenanceManager.RunInMaintenanceMode(() =>
            {
                stateDuringTask = maintenanceManager.State;
                throw new InvalidOperationException("h003 task failed");
            }, success => reported = success));

            Assert.Equal(ManagerState.Stopped, stateDuringTask);
            Assert.Equal(new[] { ManagerState.Stopping, ManagerState.Stopped, ManagerState.Starting, ManagerState.Running }, states);
            Assert.False(reported);
        }
    }
}
