# Stand-in for the Exchange 2010 Management Shell snap-in (Microsoft.Exchange.Management.PowerShell.E2010)
# and for the Windows event log cmdlet Get-EventLog, over the stand-in organization folder.
# The organization is the current directory: org.json (read fresh on every command, written back after a
# change) and the mailbox server's disk, where `C:/...` paths are relative paths and a database's
# EdbFilePath is a directory holding one folder per mailbox (named by ExchangeGuid), each a tree of mail
# folders with one .eml file per message. Only the commands and parameters BribeVio's CmdLet.cs uses.

Set-StrictMode -Off

$script:WellKnownFolders = [ordered]@{
    Calendar = 'Calendar'; Contacts = 'Contacts'; DeletedItems = 'Deleted Items'; Drafts = 'Drafts'
    Inbox = 'Inbox'; JunkEmail = 'Junk Email'; Journal = 'Journal'; Notes = 'Notes'; Outbox = 'Outbox'
    SentItems = 'Sent Items'; Tasks = 'Tasks'
}

#region Helpers: organization file, paths, look-ups

function Resolve-OrgPath([string]$Path) {
    # Server paths are written C:/...; on this disk they are relative to the organization folder.
    [System.IO.Path]::GetFullPath($Path.Replace('\', '/'))
}

function Read-Org {
    $file = Resolve-OrgPath 'org.json'
    if (-not [System.IO.File]::Exists($file)) { throw "The organization file $file does not exist." }
    $org = [System.IO.File]::ReadAllText($file) | ConvertFrom-Json
    foreach ($p in 'ExchangeServers', 'Databases', 'Mailboxes', 'Users', 'Groups', 'RoleAssignments',
                   'RestoreRequests', 'MailboxSearches', 'RepairRequests', 'Events') {
        if ($null -eq $org.$p) { $org | Add-Member -NotePropertyName $p -NotePropertyValue @() -Force }
        else { $org.$p = @($org.$p) }
    }
    $org
}

function Save-Org($Org) {
    [System.IO.File]::WriteAllText((Resolve-OrgPath 'org.json'), ($Org | ConvertTo-Json -Depth 10))
}

function Find-Server($Org, [string]$Name) {
    @($Org.ExchangeServers | Where-Object { $_.Name -eq $Name -or $_.Fqdn -eq $Name })[0]
}

function Find-Database($Org, [string]$Name) {
    @($Org.Databases | Where-Object { $_.Name -eq $Name })[0]
}

function Find-Mailbox($Org, [string]$Identity) {
    @($Org.Mailboxes | Where-Object {
        $_.Name -eq $Identity -or $_.DisplayName -eq $Identity -or $_.Alias -eq $Identity -or
        $_.PrimarySmtpAddress -eq $Identity -or $_.ExchangeGuid -eq $Identity })[0]
}

function Get-MailboxRoot($Org, $Mailbox) {
    $db = Find-Database $Org $Mailbox.Database
    [System.IO.Path]::Combine((Resolve-OrgPath $db.EdbFilePath), $Mailbox.ExchangeGuid)
}

function Find-StoreMailbox($Org, $Database, [string]$Identity) {
    # A mailbox stored in a database folder (a recovery database included), by guid or by the identity of
    # the mailbox it belongs to. Returns guid, display name and root folder, or $null.
    $edb = Resolve-OrgPath $Database.EdbFilePath
    $guid = $null
    $parsed = [guid]::Empty
    if ([guid]::TryParse($Identity, [ref]$parsed)) { $guid = $parsed.ToString() }
    else { $m = Find-Mailbox $Org $Identity; if ($m) { $guid = $m.ExchangeGuid } }
    if (-not $guid) { return $null }
    $root = [System.IO.Path]::Combine($edb, $guid)
    if (-not [System.IO.Directory]::Exists($root)) { return $null }
    $m = Find-Mailbox $Org $guid
    [pscustomobject]@{ Guid = $guid; DisplayName = $(if ($m) { $m.DisplayName } else { $guid }); Root = $root }
}

function New-MailboxOutput($Org, $m) {
    $db = Find-Database $Org $m.Database
    [pscustomobject]@{
        Name = $m.Name; DisplayName = $m.DisplayName; Alias = $m.Alias
        PrimarySmtpAddress = $m.PrimarySmtpAddress; ExchangeGuid = [guid]$m.ExchangeGuid
        ServerName = $(if ($db) { "$($db.Server)".ToLowerInvariant() } else { $null })
        RecipientTypeDetails = $m.RecipientTypeDetails; Database = $m.Database
        Identity = "$($Org.Domain)/Users/$($m.Name)"
        DistinguishedName = "CN=$($m.Name),CN=Users," + (($Org.Domain -split '\.' | ForEach-Object { "DC=$_" }) -join ',')
    }
}

function New-DatabaseOutput($Db, [bool]$Status) {
    [pscustomobject]@{
        Name = $Db.Name; Server = $Db.Server; Recovery = [bool]$Db.Recovery
        Mounted = $(if ($Status) { [bool]$Db.Mounted } else { $null })
        EdbFilePath = $Db.EdbFilePath; LogFolderPath = $Db.LogFolderPath; Identity = $Db.Name
    }
}

#endregion

#region Helpers: messages and folders

function Initialize-MimeKit {
    if ('MimeKit.MimeMessage' -as [type]) { return }
    $loaded = [AppDomain]::CurrentDomain.GetAssemblies() | Where-Object { $_.GetName().Name -eq 'MimeKit' }
    if ($loaded) { return }
    Add-Type -Path ([System.IO.Path]::Combine([AppContext]::BaseDirectory, 'MimeKit.dll'))
}

function Read-Message([string]$File, [string]$FolderPath) {
    Initialize-MimeKit
    $msg = [MimeKit.MimeMessage]::Load($File)
    [pscustomobject]@{
        File = $File; FolderPath = $FolderPath; Subject = "$($msg.Subject)"
        From = @($msg.From.Mailboxes | ForEach-Object { $_.Address })
        Recipients = @(foreach ($list in $msg.To, $msg.Cc, $msg.Bcc) { $list.Mailboxes | ForEach-Object { $_.Address } })
        Date = $msg.Date.LocalDateTime
        Body = $(if ($null -ne $msg.TextBody) { $msg.TextBody } elseif ($null -ne $msg.HtmlBody) { $msg.HtmlBody } else { '' })
    }
}

function Get-FolderMessages([string]$Root) {
    # Every message under a mailbox root, with its folder path relative to the root ("Inbox/Projects").
    if (-not [System.IO.Directory]::Exists($Root)) { return }
    foreach ($f in [System.IO.Directory]::GetFiles($Root, '*.eml', [System.IO.SearchOption]::AllDirectories)) {
        $rel = [System.IO.Path]::GetRelativePath($Root, [System.IO.Path]::GetDirectoryName($f)).Replace('\', '/')
        if ($rel -eq '.') { $rel = '' }
        Read-Message $f $rel
    }
}

function Test-Keywords([string]$Text, [string[]]$Keywords) {
    foreach ($k in $Keywords) { if ($Text.IndexOf($k, [StringComparison]::OrdinalIgnoreCase) -ge 0) { return $true } }
    $false
}

function Test-MessageMatch($Message, [string[]]$Subject, [string[]]$Content, [string[]]$Senders,
                           [string[]]$Recipients, $StartDate, $EndDate) {
    # Every given criterion must hold; within one criterion any keyword will do.
    $Subject = @($Subject | Where-Object { $_ }); $Content = @($Content | Where-Object { $_ })
    $Senders = @($Senders | Where-Object { $_ }); $Recipients = @($Recipients | Where-Object { $_ })
    if ($Subject.Count -and -not (Test-Keywords $Message.Subject $Subject)) { return $false }
    if ($Content.Count -and -not (Test-Keywords $Message.Body $Content)) { return $false }
    if ($Senders.Count -and -not @($Message.From | Where-Object { $Senders -contains $_ }).Count) { return $false }
    if ($Recipients.Count -and -not @($Message.Recipients | Where-Object { $Recipients -contains $_ }).Count) { return $false }
    foreach ($b in @(@($StartDate, 1), @($EndDate, -1))) {
        if ($null -eq $b[0]) { continue }
        $bound = [datetime]$b[0]
        if ($bound -eq [datetime]::MinValue) { continue }
        if ($bound.Kind -eq [DateTimeKind]::Utc) { $bound = $bound.ToLocalTime() }
        if ($Message.Date.CompareTo($bound) * $b[1] -lt 0) { return $false }
    }
    $true
}

function Copy-MessageFile([string]$File, [string]$Folder) {
    # Copies the message bytes unchanged, under a free file name.
    [void][System.IO.Directory]::CreateDirectory($Folder)
    $name = [System.IO.Path]::GetFileNameWithoutExtension($File)
    $dest = [System.IO.Path]::Combine($Folder, "$name.eml")
    for ($i = 1; [System.IO.File]::Exists($dest); $i++) { $dest = [System.IO.Path]::Combine($Folder, "$name-$i.eml") }
    [System.IO.File]::Copy($File, $dest)
}

function Join-FolderPath([string]$Base, [string]$Relative) {
    $p = $Base
    foreach ($part in $Relative.Split('/')) { if ($part) { $p = [System.IO.Path]::Combine($p, $part) } }
    $p
}

function Test-Switch($Bound, [string]$Name) {
    # Command.Parameters.Add("Name") hands a script function's switch a null value, which binds as $false
    # (a compiled cmdlet takes it as present): a switch counts as given whenever it is bound.
    $Bound.ContainsKey($Name)
}

function Get-Timestamp { [datetime]::Now.ToString('yyyyMMddHHmmss') }

function Get-MailboxSizeText([string]$Root) {
    $bytes = 0
    if ([System.IO.Directory]::Exists($Root)) {
        foreach ($f in [System.IO.Directory]::GetFiles($Root, '*.eml', [System.IO.SearchOption]::AllDirectories)) {
            $bytes += ([System.IO.FileInfo]::new($f)).Length
        }
    }
    '{0:0.###} KB ({1:N0} bytes)' -f ($bytes / 1024), $bytes
}

#endregion

#region Organization, servers, permissions

function Get-ExchangeServer {
    [CmdletBinding()] param()
    $org = Read-Org
    foreach ($s in $org.ExchangeServers) {
        [pscustomobject]@{ Name = $s.Name; Fqdn = $s.Fqdn; Domain = $s.Domain; ServerRole = $s.ServerRole
                           AdminDisplayVersion = $s.AdminDisplayVersion; Identity = $s.Name }
    }
}

function Get-WebServicesVirtualDirectory {
    [CmdletBinding()] param([string]$Server)
    $org = Read-Org
    $servers = @($org.ExchangeServers)
    if ($Server) {
        $s = Find-Server $org $Server
        if (-not $s) { Write-Error "The server '$Server' was not found in the organization."; return }
        $servers = @($s)
    }
    foreach ($s in $servers) {
        [pscustomobject]@{ Name = 'EWS (Default Web Site)'; Server = $s.Name; InternalUrl = $s.InternalUrl
                           Identity = "$($s.Name)\EWS (Default Web Site)" }
    }
}

function Get-ManagementRoleAssignment {
    [CmdletBinding()] param([string]$Role, [bool]$Delegating)
    $org = Read-Org
    foreach ($a in $org.RoleAssignments) {
        if ($Role -and $a.Role -ne $Role) { continue }
        if ($PSBoundParameters.ContainsKey('Delegating') -and [bool]$a.Delegating -ne $Delegating) { continue }
        [pscustomobject]@{ Name = $a.Name; Role = $a.Role; RoleAssigneeName = $a.RoleAssigneeName
                           RoleAssigneeType = $a.RoleAssigneeType; EffectiveUserName = $a.EffectiveUserName
                           Delegating = [bool]$a.Delegating; Identity = $a.Name }
    }
}

#endregion

#region Databases

function Get-MailboxDatabase {
    [CmdletBinding()] param([switch]$Status, [string]$Server)
    $org = Read-Org
    $dbs = @($org.Databases)
    if ($Server) {
        $s = Find-Server $org $Server
        if (-not $s) { Write-Error "The server '$Server' was not found in the organization."; return }
        $dbs = @($dbs | Where-Object { $_.Server -eq $s.Name })
    }
    foreach ($d in $dbs) { New-DatabaseOutput $d (Test-Switch $PSBoundParameters 'Status') }
}

function New-MailboxDatabase {
    [CmdletBinding()]
    param([string]$Name, [string]$Server, [string]$EdbFilePath, [string]$LogFolderPath, [switch]$Recovery)
    $org = Read-Org
    if (-not $Name -or -not $EdbFilePath) { Write-Error 'New-MailboxDatabase needs -Name and -EdbFilePath.'; return }
    $s = Find-Server $org $Server
    if (-not $s) { Write-Error "The server '$Server' was not found in the organization."; return }
    if (Find-Database $org $Name) { Write-Error "A database named '$Name' already exists."; return }
    $full = Resolve-OrgPath $EdbFilePath
    if (@($org.Databases | Where-Object { (Resolve-OrgPath $_.EdbFilePath) -eq $full }).Count) {
        Write-Error "The file '$EdbFilePath' is already used by another database."; return
    }
    if (-not $LogFolderPath) { $edb = $EdbFilePath.Replace('\', '/'); $LogFolderPath = $edb.Substring(0, [Math]::Max(0, $edb.LastIndexOf('/'))) }
    $db = [pscustomobject][ordered]@{ Name = $Name; Server = $s.Name; EdbFilePath = $EdbFilePath
                                      LogFolderPath = $LogFolderPath; Recovery = (Test-Switch $PSBoundParameters 'Recovery'); Mounted = $false }
    $org.Databases = @($org.Databases) + $db
    Save-Org $org
    New-DatabaseOutput $db $false
}

function Remove-MailboxDatabase {
    [CmdletBinding(SupportsShouldProcess = $true)] param([string]$Identity)
    $org = Read-Org
    $db = Find-Database $org $Identity
    if (-not $db) { Write-Error "The database '$Identity' was not found."; return }
    if (@($org.Mailboxes | Where-Object { $_.Database -eq $db.Name }).Count) {
        Write-Error "The database '$Identity' contains mailboxes and cannot be removed."; return
    }
    $org.Databases = @($org.Databases | Where-Object { $_.Name -ne $db.Name })
    Save-Org $org
}

function Set-Mounted([string]$Identity, [bool]$Mounted) {
    $org = Read-Org
    $db = Find-Database $org $Identity
    if (-not $db) { Write-Error "The database '$Identity' was not found."; return }
    if ($Mounted -and -not [System.IO.Directory]::Exists((Resolve-OrgPath $db.EdbFilePath))) {
        Write-Error "Couldn't mount the database '$Identity': the database file '$($db.EdbFilePath)' was not found."; return
    }
    $db.Mounted = $Mounted
    Save-Org $org
}

function Mount-Database {
    [CmdletBinding()] param([string]$Identity)
    Set-Mounted $Identity $true
}

function Dismount-Database {
    [CmdletBinding(SupportsShouldProcess = $true)] param([string]$Identity)
    Set-Mounted $Identity $false
}

#endregion

#region Mailboxes

function Get-Mailbox {
    [CmdletBinding()] param([object]$ResultSize)
    $org = Read-Org
    foreach ($m in $org.Mailboxes) { New-MailboxOutput $org $m }
}

function Get-MailboxStatistics {
    [CmdletBinding()] param([string]$Database)
    $org = Read-Org
    $db = Find-Database $org $Database
    if (-not $db) { Write-Error "The database '$Database' was not found."; return }
    $edb = Resolve-OrgPath $db.EdbFilePath
    if (-not [System.IO.Directory]::Exists($edb)) { return }
    foreach ($dir in [System.IO.Directory]::GetDirectories($edb)) {
        $guid = [System.IO.Path]::GetFileName($dir)
        $m = Find-Mailbox $org $guid
        [pscustomobject]@{
            DisplayName = $(if ($m) { $m.DisplayName } else { $guid }); MailboxGuid = [guid]$guid
            Database = $db.Name; ServerName = $db.Server
            ItemCount = [System.IO.Directory]::GetFiles($dir, '*.eml', [System.IO.SearchOption]::AllDirectories).Count
        }
    }
}

function New-Mailbox {
    [CmdletBinding()]
    param([string]$Name, [securestring]$Password, [string]$UserPrincipalName, [string]$Database)
    $org = Read-Org
    if (-not $Name -or -not $UserPrincipalName) { Write-Error 'New-Mailbox needs -Name and -UserPrincipalName.'; return }
    $alias = $UserPrincipalName.Split('@')[0]
    if ($Database) { $db = Find-Database $org $Database; if (-not $db) { Write-Error "The database '$Database' was not found."; return } }
    else { $db = @($org.Databases | Where-Object { -not $_.Recovery })[0] }
    if ($db.Recovery) { Write-Error "Mailboxes can't be created in the recovery database '$($db.Name)'."; return }
    if (@($org.Mailboxes | Where-Object { $_.Name -eq $Name -or $_.Alias -eq $alias -or $_.PrimarySmtpAddress -eq $UserPrincipalName }).Count -or
        @($org.Users | Where-Object { $_.SamAccountName -eq $alias -or $_.Name -eq $Name }).Count) {
        Write-Error "The name '$Name' or the address '$UserPrincipalName' is already in use."; return
    }
    $m = [pscustomobject][ordered]@{ Name = $Name; DisplayName = $Name; Alias = $alias; PrimarySmtpAddress = $UserPrincipalName
                                     ExchangeGuid = [guid]::NewGuid().ToString(); Database = $db.Name
                                     RecipientTypeDetails = 'UserMailbox' }
    $org.Mailboxes = @($org.Mailboxes) + $m
    $org.Users = @($org.Users) + [pscustomobject][ordered]@{ SamAccountName = $alias; Name = $Name }
    [void][System.IO.Directory]::CreateDirectory((Get-MailboxRoot $org $m))
    Save-Org $org
    New-MailboxOutput $org $m
}

function Get-MailboxFolderStatistics {
    [CmdletBinding()] param([string]$Identity, [string]$FolderScope)
    $org = Read-Org
    $m = Find-Mailbox $org $Identity
    if (-not $m) { Write-Error "The mailbox '$Identity' was not found."; return }
    $root = Get-MailboxRoot $org $m
    foreach ($wk in $script:WellKnownFolders.Values) { [void][System.IO.Directory]::CreateDirectory([System.IO.Path]::Combine($root, $wk)) }
    $scope = $null
    if ($FolderScope -and $FolderScope -ne 'All') {
        $key = @($script:WellKnownFolders.Keys | Where-Object { $_ -eq $FolderScope.Replace(' ', '') })[0]
        if (-not $key) { Write-Error "Cannot process argument FolderScope: '$FolderScope' is not a valid folder scope."; return }
        $scope = $script:WellKnownFolders[$key]
    }
    $out = {
        param($dir, $rel)
        [pscustomobject]@{
            Name = $(if ($rel) { [System.IO.Path]::GetFileName($dir) } else { 'Top of Information Store' })
            FolderPath = '/' + $rel; Identity = "$($m.Alias)\" + $rel.Replace('/', '\')
            ItemsInFolder = [System.IO.Directory]::GetFiles($dir, '*.eml').Count
        }
    }
    & $out $root ''
    $walk = {
        param($dir, $rel)
        & $out $dir $rel
        foreach ($sub in [System.IO.Directory]::GetDirectories($dir) | Sort-Object) {
            & $walk $sub ($rel + '/' + [System.IO.Path]::GetFileName($sub))
        }
    }
    foreach ($sub in [System.IO.Directory]::GetDirectories($root) | Sort-Object) {
        $name = [System.IO.Path]::GetFileName($sub)
        if ($scope -and $name -ne $scope) { continue }
        & $walk $sub $name
    }
}

#endregion

#region Restores and searches

function Restore-Mailbox {
    [CmdletBinding(SupportsShouldProcess = $true)]
    param([Alias('ID')][string]$Identity, [string]$RecoveryDatabase, [string]$RecoveryMailbox, [string]$TargetFolder,
          [string[]]$SubjectKeywords, [string[]]$ContentKeywords, [string[]]$RecipientKeywords, [string[]]$SenderKeywords,
          [datetime]$StartDate, [datetime]$EndDate)
    $org = Read-Org
    $target = Find-Mailbox $org $Identity
    if (-not $target) { Write-Error "The mailbox '$Identity' was not found."; return }
    $rdb = Find-Database $org $RecoveryDatabase
    if (-not $rdb) { Write-Error "The database '$RecoveryDatabase' was not found."; return }
    if (-not $rdb.Mounted) { Write-Error "The database '$RecoveryDatabase' is not mounted."; return }
    $source = Find-StoreMailbox $org $rdb $RecoveryMailbox
    if (-not $source) { Write-Error "The mailbox '$RecoveryMailbox' was not found in the database '$RecoveryDatabase'."; return }
    if (-not $TargetFolder) { Write-Error 'Restore-Mailbox needs -TargetFolder.'; return }
    $targetRoot = Get-MailboxRoot $org $target
    $dest = [System.IO.Path]::Combine($targetRoot, $TargetFolder, "Recovery - $($source.DisplayName) - $(Get-Timestamp)")
    [void][System.IO.Directory]::CreateDirectory($dest)
    foreach ($msg in Get-FolderMessages $source.Root) {
        if (Test-MessageMatch $msg $SubjectKeywords $ContentKeywords $SenderKeywords $RecipientKeywords $(if ($PSBoundParameters.ContainsKey('StartDate')) { $StartDate }) $(if ($PSBoundParameters.ContainsKey('EndDate')) { $EndDate })) {
            Copy-MessageFile $msg.File (Join-FolderPath $dest $msg.FolderPath)
        }
    }
    $o = New-MailboxOutput $org $target
    [pscustomobject]@{ Alias = $o.Alias; DisplayName = $o.DisplayName; DistinguishedName = $o.DistinguishedName
                       EndTime = [datetime]::Now; Identity = $o.Identity; MailboxSize = Get-MailboxSizeText $targetRoot }
}

function Find-RestoreRequest($Org, [string]$Identity) {
    @($Org.RestoreRequests | Where-Object { $_.Identity -eq $Identity -or $_.RequestGuid -eq $Identity -or $_.Name -eq $Identity })[0]
}

function New-MailboxRestoreRequest {
    [CmdletBinding()]
    param([string]$SourceDatabase, [string]$SourceStoreMailbox, [string]$TargetMailbox, [string]$TargetRootFolder,
          [string[]]$IncludeFolders, [switch]$ExcludeDumpster, [string]$Name = 'MailboxRestore', [switch]$AllowLegacyDNMismatch)
    $org = Read-Org
    $db = Find-Database $org $SourceDatabase
    if (-not $db) { Write-Error "The database '$SourceDatabase' was not found."; return }
    if (-not $db.Mounted) { Write-Error "The database '$SourceDatabase' is not mounted."; return }
    $source = Find-StoreMailbox $org $db $SourceStoreMailbox
    if (-not $source) { Write-Error "The mailbox '$SourceStoreMailbox' was not found in the database '$SourceDatabase'."; return }
    $target = Find-Mailbox $org $TargetMailbox
    if (-not $target) { Write-Error "The mailbox '$TargetMailbox' was not found."; return }
    $identity = "$($org.Domain)/Users/$($target.Name)\$Name"
    if (Find-RestoreRequest $org $identity) { Write-Error "A restore request named '$Name' already exists for '$TargetMailbox'."; return }
    $dest = Join-FolderPath (Get-MailboxRoot $org $target) $TargetRootFolder
    [void][System.IO.Directory]::CreateDirectory($dest)
    $included = {
        param([string]$Path)
        if (-not $IncludeFolders) { return $true }
        foreach ($e in $IncludeFolders) {
            $e = $e.Replace('#', '').Replace('\', '/').Trim('/')
            if ($e.EndsWith('/*')) {
                $base = $e.Substring(0, $e.Length - 2)
                if ($Path -eq $base -or $Path.StartsWith("$base/", [StringComparison]::OrdinalIgnoreCase)) { return $true }
            } elseif ($Path -eq $e) { return $true }
        }
        $false
    }
    foreach ($dir in [System.IO.Directory]::GetDirectories($source.Root, '*', [System.IO.SearchOption]::AllDirectories)) {
        $rel = [System.IO.Path]::GetRelativePath($source.Root, $dir).Replace('\', '/')
        if (& $included $rel) { [void][System.IO.Directory]::CreateDirectory((Join-FolderPath $dest $rel)) }
    }
    $count = 0
    foreach ($f in [System.IO.Directory]::GetFiles($source.Root, '*.eml', [System.IO.SearchOption]::AllDirectories)) {
        $rel = [System.IO.Path]::GetRelativePath($source.Root, [System.IO.Path]::GetDirectoryName($f)).Replace('\', '/')
        if ($rel -eq '.') { $rel = '' }
        if (-not (& $included $rel)) { continue }
        Copy-MessageFile $f (Join-FolderPath $dest $rel); $count++
    }
    $req = [pscustomobject][ordered]@{
        Name = $Name; Identity = $identity; RequestGuid = [guid]::NewGuid().ToString(); SourceDatabase = $db.Name
        SourceStoreMailbox = $source.Guid; TargetMailbox = $target.PrimarySmtpAddress; TargetRootFolder = $TargetRootFolder
        IncludeFolders = @($IncludeFolders | Where-Object { $_ }); Status = 'Completed'; PercentComplete = 100
        ItemsTransferred = $count; Created = [datetime]::Now.ToString('s')
    }
    $org.RestoreRequests = @($org.RestoreRequests) + $req
    Save-Org $org
    $o = [pscustomobject]@{ Name = $Name; Identity = $identity; RequestGuid = [guid]$req.RequestGuid
                            TargetMailbox = $target.PrimarySmtpAddress; Status = 'Queued' }
    $o | Add-Member -MemberType ScriptMethod -Name ToString -Value { $this.Identity } -Force
    $o
}

function Get-MailboxRestoreRequestStatistics {
    [CmdletBinding()] param([string]$Identity)
    $org = Read-Org
    $r = Find-RestoreRequest $org $Identity
    if (-not $r) { Write-Error "The restore request '$Identity' was not found."; return }
    [pscustomobject]@{ Name = $r.Name; Identity = $r.Identity; RequestGuid = [guid]$r.RequestGuid; Status = $r.Status
                       PercentComplete = [int]$r.PercentComplete; TargetMailbox = $r.TargetMailbox
                       ItemsTransferred = [int]$r.ItemsTransferred }
}

function Remove-MailboxRestoreRequest {
    [CmdletBinding(SupportsShouldProcess = $true)] param([string]$Identity)
    $org = Read-Org
    $r = Find-RestoreRequest $org $Identity
    if (-not $r) { Write-Error "The restore request '$Identity' was not found."; return }
    $org.RestoreRequests = @($org.RestoreRequests | Where-Object { $_.RequestGuid -ne $r.RequestGuid })
    Save-Org $org
}

function New-MailboxSearch {
    [CmdletBinding()]
    param([string]$Name, [string[]]$SourceMailboxes, [string]$TargetMailbox, [string]$SearchQuery, [string[]]$MessageTypes,
          [datetime]$StartDate, [datetime]$EndDate, [string[]]$Senders, [string[]]$Recipients)
    $org = Read-Org
    if (-not $Name) { Write-Error 'New-MailboxSearch needs -Name.'; return }
    if (@($org.MailboxSearches | Where-Object { $_.Name -eq $Name }).Count) { Write-Error "A mailbox search named '$Name' already exists."; return }
    $target = Find-Mailbox $org $TargetMailbox
    if (-not $target) { Write-Error "The mailbox '$TargetMailbox' was not found."; return }
    $names = @($SourceMailboxes | ForEach-Object { $_ -split ',' } | ForEach-Object { $_.Trim() } | Where-Object { $_ })
    $sources = @()
    foreach ($n in $names) {
        $m = Find-Mailbox $org $n
        if (-not $m) { Write-Error "The mailbox '$n' was not found."; return }
        $sources += $m
    }
    if (-not $names.Count) { $sources = @($org.Mailboxes | Where-Object { $_.RecipientTypeDetails -eq 'UserMailbox' }) }
    $body = @(); $subject = @()
    if ($SearchQuery -match '^\s*(Body:(?<b>.*?))?\s*(Subject:(?<s>.*?))?\s*$') {
        if ($Matches.b) { $body = @($Matches.b.Trim()) }
        if ($Matches.s) { $subject = @($Matches.s.Trim()) }
    } elseif ($SearchQuery.Trim()) { $body = @($SearchQuery.Trim()) }
    $start = $(if ($PSBoundParameters.ContainsKey('StartDate')) { $StartDate })
    $end = $(if ($PSBoundParameters.ContainsKey('EndDate')) { $EndDate })
    $top = [System.IO.Path]::Combine((Get-MailboxRoot $org $target), $Name)
    [void][System.IO.Directory]::CreateDirectory($top)
    $stamp = Get-Timestamp
    $count = 0
    foreach ($m in $sources) {
        $dest = [System.IO.Path]::Combine($top, "$($m.DisplayName)-$stamp")
        [void][System.IO.Directory]::CreateDirectory($dest)
        foreach ($msg in Get-FolderMessages (Get-MailboxRoot $org $m)) {
            if (Test-MessageMatch $msg $subject $body $Senders $Recipients $start $end) {
                Copy-MessageFile $msg.File (Join-FolderPath $dest $msg.FolderPath); $count++
            }
        }
    }
    $s = [pscustomobject][ordered]@{
        Name = $Name; SourceMailboxes = @($sources | ForEach-Object { $_.PrimarySmtpAddress })
        TargetMailbox = $target.PrimarySmtpAddress; SearchQuery = $SearchQuery; MessageTypes = @($MessageTypes | Where-Object { $_ })
        StartDate = $(if ($start) { $start.ToString('s') }); EndDate = $(if ($end) { $end.ToString('s') })
        Senders = @($Senders | Where-Object { $_ }); Recipients = @($Recipients | Where-Object { $_ })
        Status = 'Succeeded'; ResultNumber = $count; Created = [datetime]::Now.ToString('s')
    }
    $org.MailboxSearches = @($org.MailboxSearches) + $s
    Save-Org $org
    [pscustomobject]@{ Name = $Name; Identity = $Name; Status = 'Succeeded'; ResultNumber = $count; TargetMailbox = $target.PrimarySmtpAddress }
}

#endregion

#region Repair requests and the event log

function Add-AppEvent($Org, $Server, [int]$EventId, [string]$Message) {
    $index = 1 + (@($Org.Events | ForEach-Object { [int]$_.Index }) | Measure-Object -Maximum).Maximum
    $Org.Events = @($Org.Events) + [pscustomobject][ordered]@{
        Index = $index; MachineName = $Server.Fqdn; LogName = 'Application'; EventID = $EventId; InstanceID = $EventId
        Source = 'MSExchangeIS Mailbox Store'; EntryType = 'Information'; Message = $Message
        TimeGenerated = [datetime]::Now.ToString('s')
    }
}

function New-MailboxRepairRequest {
    [CmdletBinding()] param([string]$Database, [string[]]$CorruptionType, [switch]$DetectOnly)
    $org = Read-Org
    $db = Find-Database $org $Database
    if (-not $db) { Write-Error "The database '$Database' was not found."; return }
    if (-not $db.Mounted) { Write-Error "The database '$Database' is not mounted."; return }
    $types = @($CorruptionType | ForEach-Object { $_ -split ',' } | ForEach-Object { $_.Trim() } | Where-Object { $_ })
    if (-not $types.Count) { Write-Error 'New-MailboxRepairRequest needs -CorruptionType.'; return }
    $server = Find-Server $org $db.Server
    $id = [guid]::NewGuid()
    $detect = Test-Switch $PSBoundParameters 'DetectOnly'
    $what = "Database: $($db.Name). Corruption types: $($types -join ', '). Detect only: $detect."
    Add-AppEvent $org $server 10047 "Online integrity check for request $id started. $what"
    Add-AppEvent $org $server 10048 "Online integrity check for request $id completed successfully. $what Corruptions found: 0."
    $org.RepairRequests = @($org.RepairRequests) + [pscustomobject][ordered]@{
        RequestID = $id.ToString(); Database = $db.Name; Server = $server.Name; CorruptionType = $types
        DetectOnly = $detect; Status = 'Succeeded'; Created = [datetime]::Now.ToString('s')
    }
    Save-Org $org
    [pscustomobject]@{ RequestID = $id; Identity = "$($db.Name)\$id"; Database = $db.Name; Server = $server.Name
                       CorruptionType = $types; DetectOnly = $detect }
}

function Get-EventLog {
    [CmdletBinding()] param([string]$LogName, [string]$ComputerName)
    $org = Read-Org
    $events = @($org.Events)
    if ($ComputerName) {
        $s = Find-Server $org $ComputerName
        if (-not $s) { Write-Error "The network path was not found: computer '$ComputerName'."; return }
        $events = @($events | Where-Object { $_.MachineName -eq $s.Fqdn })
    }
    if ($LogName) { $events = @($events | Where-Object { $_.LogName -eq $LogName }) }
    foreach ($e in $events | Sort-Object { [int]$_.Index } -Descending) {
        [pscustomobject]@{ Index = [int]$e.Index; EventID = [int]$e.EventID; InstanceID = [long]$e.InstanceID
                           MachineName = $e.MachineName; EntryType = $e.EntryType; Source = $e.Source
                           Message = $e.Message; TimeGenerated = [datetime]$e.TimeGenerated }
    }
}

#endregion

Export-ModuleMember -Function Get-ExchangeServer, Get-WebServicesVirtualDirectory, Get-ManagementRoleAssignment,
    Get-MailboxDatabase, New-MailboxDatabase, Remove-MailboxDatabase, Mount-Database, Dismount-Database,
    Get-Mailbox, Get-MailboxStatistics, New-Mailbox, Get-MailboxFolderStatistics, Restore-Mailbox,
    New-MailboxRestoreRequest, Get-MailboxRestoreRequestStatistics, Remove-MailboxRestoreRequest,
    New-MailboxSearch, New-MailboxRepairRequest, Get-EventLog
