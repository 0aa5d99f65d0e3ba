using System;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;

/// <summary>Thrown when the run's cancellation was requested; the runner marks the run cancelled.</summary>
public class MigrationCancelledException() : Exception("The run was cancelled.");

/// <summary>Thrown when a pause was requested; the runner marks the run paused.</summary>
public class MigrationPausedException() : Exception("The run was paused.");

/// <summary>Thrown when a step fails too often; the runner marks the step failed.</summary>
public class MigrationStepAbortedException(string message) : Exception(message);

/// <summary>Thrown when a step cannot run against this shop; the runner marks the step skipped.</summary>
public class MigrationStepSkippedException(string message) : Exception(message);
