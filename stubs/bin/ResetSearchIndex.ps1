# Stand-in for ResetSearchIndex.ps1, the script Exchange ships (in its Scripts folder) to reset the content
# index of mailbox databases: with -force, deletes and recreates empty each named database's catalog folder
# CatalogData, which lies beside the .edb (in the edb's parent directory). Databases come from org.json in the
# current directory (the stand-in organization); paths like C:/Databases/DB01/DB01.edb are relative to it.
#   ResetSearchIndex.ps1 -force DB01 [DB02 ...]

param(
    [switch]$force,
    [Parameter(Position = 0, ValueFromRemainingArguments = $true)][string[]]$Databases
)

# Command.Parameters.Add("force") binds the switch with a null value, i.e. as $false: bound counts as given.
if (-not $PSBoundParameters.ContainsKey('force')) {
    Write-Error 'Resetting the search index stops content indexing of the named databases and deletes their catalogs: run it again with -force.'
    return
}
$names = @($Databases | Where-Object { $_ })
if (-not $names.Count) { Write-Error 'Name one or more databases: ResetSearchIndex.ps1 -force <database> [<database> ...]'; return }
$org = [System.IO.File]::ReadAllText([System.IO.Path]::GetFullPath('org.json')) | ConvertFrom-Json
foreach ($name in $names) {
    $db = @($org.Databases | Where-Object { $_.Name -eq $name })[0]
    if (-not $db) { Write-Error "The database '$name' was not found."; continue }
    $edb = [System.IO.Path]::GetFullPath($db.EdbFilePath.Replace('\', '/'))
    $catalog = [System.IO.Path]::Combine([System.IO.Path]::GetDirectoryName($edb.TrimEnd('/')), 'CatalogData')
    if ([System.IO.Directory]::Exists($catalog)) { [System.IO.Directory]::Delete($catalog, $true) }
    [void][System.IO.Directory]::CreateDirectory($catalog)
    "The content index of database '$($db.Name)' was reset: its catalog $catalog is empty and will be rebuilt."
}
