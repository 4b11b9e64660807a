<#
.SYNOPSIS
Provisions the evmetec relay in Microsoft 365. Run by `evmetec setup microsoft365`.

.DESCRIPTION
Creates or reuses the evmetec Entra application, registers the relay's identity certificate on
it, and grants mail sending through Exchange Online RBAC for Applications scoped to the relay
mailbox alone. It then proves the scope: the relay mailbox must be in scope and the out-of-scope
mailbox must not. evmetec parses these stdout lines:
  ProvisioningClientId: <appId>      as soon as the application exists, so a retry reuses it
  MailboxType: Shared                when the relay mailbox is a shared mailbox
  CertificateRetirement: PASS        when -RetireCertificateThumbprint was removed from Entra
  ExchangeAllowedMailbox: PASS|PENDING
  ExchangeOutOfScopeMailbox: PASS
  ClientId: <appId>                  last, only after every step succeeded
Any failure exits non-zero with its reason on stderr.
Requires the Microsoft.Graph.Applications and ExchangeOnlineManagement modules and an
administrator who can consent to application changes and manage Exchange role assignments.
#>
param(
    [Parameter(Mandatory)] [string] $Mailbox,
    [Parameter(Mandatory)] [string] $OutOfScopeMailbox,
    [Parameter(Mandatory)] [string] $TenantId,
    [Parameter(Mandatory)] [string] $CertificateThumbprint,
    [string] $ApplicationId,
    [string] $RetireCertificateThumbprint,
    [switch] $LargeMessages
)

$ErrorActionPreference = 'Stop'
Set-StrictMode -Version 3.0

$DisplayName = 'evmetec'
# The identifier Entra keeps for an uploaded certificate is its SHA-1 hash, which is also the
# Windows thumbprint, so thumbprints are compared as hexadecimal hash text.
function ConvertTo-Thumbprint([byte[]] $Identifier) {
    if ($null -eq $Identifier) { return '' }
    return -join ($Identifier | ForEach-Object { $_.ToString('X2') })
}

try {
    $CertificateThumbprint = ($CertificateThumbprint -replace '\s', '').ToUpperInvariant()
    $certificate = Get-Item -Path "Cert:\LocalMachine\My\$CertificateThumbprint" -ErrorAction SilentlyContinue
    if ($null -eq $certificate) {
        throw "Certificate $CertificateThumbprint was not found in LocalMachine\My. Run evmetec setup first."
    }

    Import-Module Microsoft.Graph.Applications
    Import-Module ExchangeOnlineManagement
    Connect-MgGraph -TenantId $TenantId -Scopes 'Application.ReadWrite.All', 'AppRoleAssignment.ReadWrite.All' -NoWelcome
    Connect-ExchangeOnline -ShowBanner:$false

    # A repair names its application strictly; only a first setup looks one up by name, and
    # creates it when none exists.
    if ($ApplicationId) {
        $application = @(Get-MgApplication -Filter "appId eq '$ApplicationId'")
        if ($application.Count -ne 1) {
            throw "The configured Entra application $ApplicationId was not found in tenant $TenantId."
        }
        $application = $application[0]
    }
    else {
        $application = @(Get-MgApplication -Filter "displayName eq '$DisplayName'")
        if ($application.Count -gt 1) {
            throw "Several Entra applications are named $DisplayName; remove the unused ones and rerun setup."
        }
        $application = if ($application.Count -eq 1) { $application[0] }
            else { New-MgApplication -DisplayName $DisplayName -SignInAudience 'AzureADMyOrg' }
    }
    $appId = $application.AppId
    Write-Output "ProvisioningClientId: $appId"

    $principal = Get-MgServicePrincipal -Filter "appId eq '$appId'"
    if ($null -eq $principal) {
        $principal = New-MgServicePrincipal -AppId $appId
    }

    # Existing keys go back without their key value; Entra keeps them by keyId. The retired
    # certificate is the one key left out, and the identity certificate is added when missing.
    $retired = ($RetireCertificateThumbprint -replace '\s', '').ToUpperInvariant()
    $keys = @($application.KeyCredentials | Where-Object {
        -not $retired -or (ConvertTo-Thumbprint $_.CustomKeyIdentifier) -ne $retired
    } | ForEach-Object {
        @{ keyId = $_.KeyId; type = $_.Type; usage = $_.Usage; displayName = $_.DisplayName }
    })
    $registered = @($application.KeyCredentials | Where-Object {
        (ConvertTo-Thumbprint $_.CustomKeyIdentifier) -eq $CertificateThumbprint
    }).Count -gt 0
    if (-not $registered) {
        $keys += @{ type = 'AsymmetricX509Cert'; usage = 'Verify'; key = $certificate.RawData; displayName = "CN=$DisplayName" }
    }
    $retiredPresent = $retired -and @($application.KeyCredentials | Where-Object {
        (ConvertTo-Thumbprint $_.CustomKeyIdentifier) -eq $retired
    }).Count -gt 0
    if (-not $registered -or $retiredPresent) {
        Update-MgApplication -ApplicationId $application.Id -KeyCredentials $keys
    }
    if ($retired) {
        Write-Output 'CertificateRetirement: PASS'
    }

    # A tenant-wide Graph Mail.Send grant would let the application send as every mailbox, so it
    # is removed: sending is granted only through the Exchange scope below.
    $graph = Get-MgServicePrincipal -Filter "appId eq '00000003-0000-0000-c000-000000000000'"
    $mailSendRole = $graph.AppRoles | Where-Object { $_.Value -eq 'Mail.Send' }
    Get-MgServicePrincipalAppRoleAssignment -ServicePrincipalId $principal.Id |
        Where-Object { $_.ResourceId -eq $graph.Id -and $_.AppRoleId -eq $mailSendRole.Id } |
        ForEach-Object {
            Remove-MgServicePrincipalAppRoleAssignment -ServicePrincipalId $principal.Id -AppRoleAssignmentId $_.Id
            Write-Output 'Removed the tenant-wide Microsoft Graph Mail.Send grant.'
        }

    $relay = Get-EXOMailbox -Identity $Mailbox
    $null = Get-EXOMailbox -Identity $OutOfScopeMailbox
    $shared = $relay.RecipientTypeDetails -eq 'SharedMailbox'
    if ($shared) {
        Write-Output 'MailboxType: Shared'
    }

    if ($null -eq (Get-ServicePrincipal -Identity $principal.Id -ErrorAction SilentlyContinue)) {
        $null = New-ServicePrincipal -AppId $appId -ObjectId $principal.Id -DisplayName $DisplayName
    }
    $scopeName = "evmetec relay $appId"
    $filter = "PrimarySmtpAddress -eq '$($relay.PrimarySmtpAddress)'"
    $scope = Get-ManagementScope -Identity $scopeName -ErrorAction SilentlyContinue
    if ($null -eq $scope) {
        $null = New-ManagementScope -Name $scopeName -RecipientRestrictionFilter $filter
    }
    elseif ($scope.RecipientFilter -ne $filter) {
        Set-ManagementScope -Identity $scopeName -RecipientRestrictionFilter $filter
    }
    # Large messages go through drafts and upload sessions, which need mailbox write access;
    # shared mailboxes cannot use them, so they get sending alone.
    $roles = @('Application Mail.Send')
    if ($LargeMessages -and -not $shared) {
        $roles += 'Application Mail.ReadWrite'
    }
    $created = $false
    foreach ($role in $roles) {
        $assignment = "$scopeName $role"
        if ($null -eq (Get-ManagementRoleAssignment -Identity $assignment -ErrorAction SilentlyContinue)) {
            $null = New-ManagementRoleAssignment -Name $assignment -Role $role -App $principal.Id -CustomResourceScope $scopeName
            $created = $true
        }
    }

    # Exchange evaluates every role assignment the application holds, so an older unscoped one
    # shows up here as an out-of-scope mailbox in scope.
    $allowed = @(Test-ServicePrincipalAuthorization -Identity $principal.Id -Resource $relay.PrimarySmtpAddress |
        Where-Object { $_.RoleName -eq 'Application Mail.Send' -and $_.InScope })
    $outOfScope = @(Test-ServicePrincipalAuthorization -Identity $principal.Id -Resource $OutOfScopeMailbox |
        Where-Object { $_.RoleName -eq 'Application Mail.Send' -and $_.InScope })
    if ($outOfScope.Count -gt 0) {
        throw "SECURITY GATE FAILED: Exchange allows the application to send as the out-of-scope mailbox; remove its other Mail.Send role assignments."
    }
    if ($allowed.Count -gt 0) {
        Write-Output 'ExchangeAllowedMailbox: PASS'
    }
    elseif ($created) {
        # A role assignment made moments ago can take a while to reach the authorization check.
        Write-Output 'ExchangeAllowedMailbox: PENDING'
    }
    else {
        throw "Exchange does not allow the application to send as the relay mailbox although its role assignment exists."
    }
    Write-Output 'ExchangeOutOfScopeMailbox: PASS'
    Write-Output "ClientId: $appId"
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
finally {
    # A session that never opened, or a module that never loaded, leaves nothing to close.
    try { Disconnect-ExchangeOnline -Confirm:$false } catch { }
    try { $null = Disconnect-MgGraph } catch { }
}
