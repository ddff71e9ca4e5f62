# ZenraTix phone setup helper. MainWindow.LaunchPhoneSetupHelper runs it in a visible PowerShell
# window from its own folder (android\ in the install folder). It does in this console what the
# desktop's auto setup does: find adb, wait for the USB-connected phone, install the companion APK
# when it is here, open the motion tunnel and start the phone app.

$adb = Join-Path $PSScriptRoot '..\scrcpy\adb.exe'
if (-not (Test-Path $adb)) {
    $found = Get-Command adb -ErrorAction SilentlyContinue | Select-Object -First 1
    if ($null -eq $found) {
        Write-Host 'adb was not found: neither the bundled scrcpy\adb.exe nor adb on PATH. Reinstall ZenraTix or install the Android platform tools.'
        return
    }
    $adb = $found.Source
}
Write-Host "Using adb: $adb"

Write-Host 'Plug the phone in over USB and allow USB debugging on its screen. Waiting for the phone...'
& $adb wait-for-device

$apk = Join-Path $PSScriptRoot 'ZenraTix-Android.apk'
if (Test-Path $apk) {
    Write-Host 'Installing the ZenraTix companion app...'
    & $adb install -r -d $apk
} else {
    Write-Host 'ZenraTix-Android.apk is not in this folder: skipping the app install.'
}

Write-Host 'Opening the motion tunnel (tcp:48111)...'
& $adb reverse tcp:48111 tcp:48111

Write-Host 'Starting the ZenraTix app on the phone...'
& $adb shell am start -n com.zenratix.mobile/.MainActivity

Write-Host 'Phone setup finished.'
