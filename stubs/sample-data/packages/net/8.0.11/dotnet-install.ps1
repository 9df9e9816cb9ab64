# Sample "net" package of the stub update server: lays out a per-user .NET 8.0.11 runtime folder
# where the bootstrapper looks for it, and points the user's PATH and DOTNET_ROOT at it.
$ErrorActionPreference = 'Stop'
$version = '8.0.11'
$base = [Environment]::GetFolderPath('LocalApplicationData')
$dotnet = Join-Path (Join-Path (Join-Path $base 'Programs') 'IT Remote') 'UserDotnet'
$runtime = Join-Path (Join-Path (Join-Path $dotnet 'shared') 'Microsoft.NETCore.App') $version
New-Item -ItemType Directory -Force -Path $runtime | Out-Null
Set-Content -Path (Join-Path $runtime 'Microsoft.NETCore.App.deps.json') -Value "{ `"version`": `"$version`" }"
$path = [Environment]::GetEnvironmentVariable('Path', 'User')
if (-not ("$path" -split ';' -contains $dotnet)) {
    [Environment]::SetEnvironmentVariable('Path', (@($path, $dotnet) -ne $null -ne '') -join ';', 'User')
}
[Environment]::SetEnvironmentVariable('DOTNET_ROOT', $dotnet, 'User')
Write-Output ".NET $version installed in $dotnet"
