# Plain stand-in for Google Chrome, which is not part of this project: it plays Chrome's part in
# native messaging and no more. It starts MelvaVik.exe, writes it one framed message holding a PNG
# and a URL, reads the framed answer, and prints the answer's JSON and the exit code.
param(
    [Parameter(Mandatory)] [string] $MelvaVik,
    [Parameter(Mandatory)] [string] $Png,
    [Parameter(Mandatory)] [string] $Url
)

function Read-Exactly([IO.Stream] $stream, [int] $count) {
    $buffer = New-Object byte[] $count
    $read = 0
    while ($read -lt $count) {
        $n = $stream.Read($buffer, $read, $count - $read)
        if ($n -eq 0) { throw "The answer ended before all expected bytes were received." }
        $read += $n
    }
    return ,$buffer
}

$base64 = [Convert]::ToBase64String([IO.File]::ReadAllBytes((Resolve-Path $Png)))
$json = @{ output = "data:image/png;base64,$base64"; url = $Url } | ConvertTo-Json -Compress
$data = [Text.Encoding]::UTF8.GetBytes($json)

$startInfo = New-Object Diagnostics.ProcessStartInfo (Resolve-Path $MelvaVik)
$startInfo.UseShellExecute = $false
$startInfo.RedirectStandardInput = $true
$startInfo.RedirectStandardOutput = $true
$process = [Diagnostics.Process]::Start($startInfo)

# 4-byte little-endian length, then the UTF-8 JSON
$stdin = $process.StandardInput.BaseStream
$stdin.Write([BitConverter]::GetBytes([int] $data.Length), 0, 4)
$stdin.Write($data, 0, $data.Length)
$stdin.Flush()

$stdout = $process.StandardOutput.BaseStream
$length = [BitConverter]::ToInt32((Read-Exactly $stdout 4), 0)
$answer = [Text.Encoding]::UTF8.GetString((Read-Exactly $stdout $length))
$process.WaitForExit()

Write-Output $answer
Write-Output "Exit code: $($process.ExitCode)"
