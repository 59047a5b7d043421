// Action.cs/ActionSet.cs call the package stage PackageSnapshotStage: it is the one PackageStage enum.
global using PackageSnapshotStage = Galdezo.Agent.BLL.PackageStage;
