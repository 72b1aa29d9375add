# priviTia Helper's install script. Setup writes it as install-helper.ps1 beside agreements.log
# and runs it there, with PRIVITIA_SITE and PRIVITIA_EULA_ACCEPTED set.
$ErrorActionPreference = 'Stop'
$hash = $env:PRIVITIA_EULA_ACCEPTED
$log = Join-Path $PSScriptRoot 'agreements.log'
$last = if (Test-Path -LiteralPath $log) { Get-Content -LiteralPath $log | Select-Object -Last 1 }
# The accepted hash must be the one Setup has just written on agreements.log's last line.
if (-not $hash -or -not "$last".Contains("`tEULA sha256 $hash`t")) { Write-Host 'The licence agreement has not been accepted. Run Setup and accept it first.'; exit 3 }

$exe = Join-Path $PSScriptRoot 'priviTia-Helper.exe'
if (Test-Path -LiteralPath $exe) { exit 0 }
# Downloaded under a temporary name and renamed when whole, so a failed run leaves nothing under the final name.
$part = "$exe.part"
try {
    $res = [System.Net.WebRequest]::Create("$env:PRIVITIA_SITE/download/priviTia-Helper.exe").GetResponse()
    $in = $res.GetResponseStream(); $out = [System.IO.File]::Create($part)
    $buf = New-Object byte[] 65536; $done = 0; $total = $res.ContentLength
    while (($n = $in.Read($buf, 0, $buf.Length)) -gt 0) {
        $out.Write($buf, 0, $n); $done += $n
        Write-Progress -Activity 'Downloading priviTia Helper' -Status "$done bytes" -PercentComplete $(if ($total -gt 0) { [int](100 * $done / $total) } else { -1 })
    }
    $out.Close(); $res.Close()
    Move-Item -LiteralPath $part -Destination $exe -Force
}
catch { Write-Host "Could not download priviTia Helper: $($_.Exception.Message)"; exit 4 }
exit 0
