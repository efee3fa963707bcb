# Payload that the launcher writes to app\ and starts with Windows PowerShell.
# -NoElevate: the launcher has already elevated, so the script must not ask again.
# -LauncherPath: full path of the launcher exe that started it.
param(
    [switch]$NoElevate,
    [string]$LauncherPath
)
