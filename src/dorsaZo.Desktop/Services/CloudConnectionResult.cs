namespace dorsaZo.Desktop.Services;

/// <summary>Outcome of <see cref="CloudConnectionService.EnsureServerConnectionAsync"/>.</summary>
public enum CloudConnectionResult { Ok, NeedsUser, LockConflict, Offline }
