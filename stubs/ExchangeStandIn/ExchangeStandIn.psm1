<#
  Stand-in for the Exchange server's management cmdlets (the Exchange Management Shell), for runs without an
  Exchange server: Get-MailboxDatabase, Get-Mailbox, Get-CASMailbox, Get-MailboxStatistics,
  Get-MailboxFolderStatistics and Get-InboxRule, with the parameters that ExchangeReport passes, over the
  organisation in the file that the environment variable EXCHANGE_STANDIN_DATA names (stubs/exchange.json).
  PowerShell's module autoloading finds it when PSModulePath names the stubs/ folder.
#>

function Read-Organisation { Get-Content -Raw -LiteralPath $env:EXCHANGE_STANDIN_DATA | ConvertFrom-Json }

# A size as Exchange prints it, e.g. "3.5 KB (3,584 bytes)"
function Format-ByteSize([long]$bytes) {
    $value = [double]$bytes; $unit = 0
    while ($value -ge 1024 -and $unit -lt 4) { $value /= 1024; $unit++ }
    [string]::Format([cultureinfo]::InvariantCulture, '{0} {1} ({2:N0} bytes)',
        [math]::Round($value, 3), ('B', 'KB', 'MB', 'GB', 'TB')[$unit], $bytes)
}

# The mailboxes whose Name, Alias or any address is the identity; an unknown one is a non-terminating error
function Find-Mailbox($org, [string]$identity) {
    $found = $org.Mailboxes | Where-Object {
        $identity -in (@($_.Name, $_.Alias, $_.PrimarySmtpAddress) + ($_.EmailAddresses -replace '^smtp:', ''))
    }
    if (-not $found) { Write-Error "The operation couldn't be performed because object '$identity' couldn't be found." }
    $found
}

# A mailbox as Get-Mailbox shows it, its Database being the database's Name or, for -Filter, its DistinguishedName
function Get-MailboxView($org, $mailbox, $databaseProperty) {
    $db = $org.Databases | Where-Object Name -eq $mailbox.Database
    $mailbox | Select-Object -Property * -ExcludeProperty Folders, InboxRules, OWAEnabled, Database |
        Add-Member -PassThru -NotePropertyMembers @{
            Identity = $mailbox.Name; Database = $db.$databaseProperty; ServerName = $db.Server }
}

function Get-MailboxDatabase {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity)
    $databases = (Read-Organisation).Databases
    if ($Identity) {
        $databases = $databases | Where-Object { $Identity -in $_.Name, $_.DistinguishedName }
        if (-not $databases) { Write-Error "The operation couldn't be performed because object '$Identity' couldn't be found." }
    }
    $databases
}

function Get-Mailbox {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$ResultSize = '1000', [string]$Filter)
    $org = Read-Organisation
    $mailboxes = if ($Identity) { Find-Mailbox $org $Identity } else { $org.Mailboxes }
    if ($Filter) {
        # OPATH to PowerShell: each bare property name before an operator reads the mailbox's property
        $where = [scriptblock]::Create(($Filter -replace "'(?:[^']|'')*'|(?<![\w$.])([A-Za-z]\w*)(?=\s*-(?:eq|ne|like)\b)", {
            if ($_.Groups[1].Success) { '$_.' + $_.Value } else { $_.Value } }))
        $mailboxes = $mailboxes | Where-Object { Get-MailboxView $org $_ DistinguishedName | Where-Object $where }
    }
    if ($ResultSize -ne 'Unlimited') { $mailboxes = $mailboxes | Select-Object -First ([int]$ResultSize) }
    foreach ($mailbox in $mailboxes) { Get-MailboxView $org $mailbox Name }
}

function Get-CASMailbox {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName = $true)][string]$Identity)
    begin { $org = Read-Organisation }
    process {
        foreach ($mailbox in Find-Mailbox $org $Identity) {
            [pscustomobject]@{ Identity = $mailbox.Name; PrimarySmtpAddress = $mailbox.PrimarySmtpAddress; OWAEnabled = $mailbox.OWAEnabled }
        }
    }
}

function Get-MailboxStatistics {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string]$Identity)
    foreach ($mailbox in Find-Mailbox (Read-Organisation) $Identity) {
        [pscustomobject]@{ TotalItemSize = Format-ByteSize ($mailbox.Folders.Items | Measure-Object Size -Sum).Sum }
    }
}

function Get-MailboxFolderStatistics {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string]$Identity)
    foreach ($folder in (Find-Mailbox (Read-Organisation) $Identity).Folders) {
        $items = @($folder.Items)
        [pscustomobject]@{ FolderType = $folder.FolderType; FolderAndSubfolderSize = Format-ByteSize ($items | Measure-Object Size -Sum).Sum
            ItemsInFolderAndSubfolders = $items.Count }
    }
}

# Recipients are printed as Exchange prints a list of them: '"Tom" [SMTP:tom@contoso.com] "Ann" [SMTP:ann@contoso.com]'
function Get-InboxRule {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][string]$Mailbox)
    foreach ($rule in (Find-Mailbox (Read-Organisation) $Mailbox).InboxRules) {
        [pscustomobject]@{ Name = $rule.Name; ForwardTo = $rule.ForwardTo -join ' '
            ForwardAsAttachmentTo = $rule.ForwardAsAttachmentTo -join ' '; RedirectTo = $rule.RedirectTo -join ' ' }
    }
}

Export-ModuleMember -Function Get-MailboxDatabase, Get-Mailbox, Get-CASMailbox, Get-MailboxStatistics,
    Get-MailboxFolderStatistics, Get-InboxRule
