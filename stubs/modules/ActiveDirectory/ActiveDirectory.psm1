# Stand-in for the Windows ActiveDirectory PowerShell module (RSAT): only Get-ADGroupMember, as BribeVio's
# group-membership check calls it, over the stand-in organization's org.json (in the current directory):
# Users (SamAccountName, Name) and Groups (Name, Members naming users by SamAccountName or other groups by Name).

Set-StrictMode -Off

function Get-ADGroupMember {
    [CmdletBinding()] param([string]$Identity, [switch]$Recursive, [string]$Server)
    $org = [System.IO.File]::ReadAllText([System.IO.Path]::GetFullPath('org.json')) | ConvertFrom-Json
    if ($Server -and $Server -ne $org.Domain -and $Server -ne $org.NetBiosName) {
        Write-Error "Unable to contact the server '$Server'. The domain is $($org.Domain)."; return
    }
    $group = @($org.Groups | Where-Object { $_.Name -eq $Identity })[0]
    if (-not $group) { Write-Error "Cannot find an object with identity: '$Identity' under: '$($org.Domain)'."; return }
    $seen = @{}
    $queue = [System.Collections.Generic.Queue[object]]::new()
    $queue.Enqueue($group); $seen["group:$($group.Name)"] = $true
    while ($queue.Count) {
        $g = $queue.Dequeue()
        foreach ($member in @($g.Members)) {
            $sub = @($org.Groups | Where-Object { $_.Name -eq $member })[0]
            if ($sub) {
                if ($Recursive) {
                    if (-not $seen["group:$($sub.Name)"]) { $seen["group:$($sub.Name)"] = $true; $queue.Enqueue($sub) }
                } else {
                    [pscustomobject]@{ SamAccountName = $sub.Name; Name = $sub.Name; objectClass = 'group' }
                }
                continue
            }
            $user = @($org.Users | Where-Object { $_.SamAccountName -eq $member })[0]
            if ($user -and -not $seen["user:$($user.SamAccountName)"]) {
                $seen["user:$($user.SamAccountName)"] = $true
                [pscustomobject]@{ SamAccountName = $user.SamAccountName; Name = $user.Name; objectClass = 'user' }
            }
        }
    }
}

Export-ModuleMember -Function Get-ADGroupMember
