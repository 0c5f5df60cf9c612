#!/bin/sh
# Starts one job of MacDMInstallManager.exe against the samples in stubs/, as the package's scripts run it:
# from its folder in a package (/tmp/macdm/package/MacDMInstallManager), over the agent at
# /Applications/ManagedWorkplace/OnsiteManager/, with the Service Center stand-in on 127.0.0.1:18085.
# Usage, after `dotnet build src -c Release`: sh stubs/start.sh NewInstall|Upgrade|Uninstall
# NewInstall lays out a fresh agent of version 10.0.0.0; Upgrade puts a 10.1.0.0 MacDMSetup.pkg in the package.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
work=/tmp/macdm
agent=/Applications/ManagedWorkplace/OnsiteManager
installer=$work/package/MacDMInstallManager
export PATH="$stubs/bin:$PATH" MONO_REGISTRY_PATH=$work/registry

# setup_dll <bin dir> <version>: the agent's LANRITOR.Setup.dll, of which only the file version is read.
setup_dll() {
    echo "[assembly: System.Reflection.AssemblyFileVersion(\"$2\")]" > $work/version.cs
    mcs -nologo -target:library -out:"$1/LANRITOR.Setup.dll" $work/version.cs
}

rm -rf $work/package
mkdir -p $work/package /Applications/ManagedWorkplace/mono/bin
cp -r $stubs/package/. $work/package/
cp $stubs/../src/bin/Release/net48/* $installer/
ln -sf /usr/bin/mono /Applications/ManagedWorkplace/mono/bin/mono
case "$1" in
    NewInstall)
        rm -rf $agent $work/registry $work/sc-calls.log
        mkdir -p $agent
        cp -r $stubs/agent/. $agent/
        setup_dll $agent/bin 10.0.0.0
        sqlite3 $agent/bin/MWData.vdb5 < $installer/MWData.sql ;;
    Upgrade)
        rm -rf $work/new
        mkdir -p $work/new$agent
        cp -r $stubs/agent/. $work/new$agent/
        setup_dll $work/new$agent/bin 10.1.0.0
        tar -cf $work/package/MacDMSetup.pkg -C $work/new Applications ;;
esac
python3 $stubs/sc_server.py http://127.0.0.1:18085/ $work/sc-calls.log &
sc=$!
sleep 1
cd $installer
set +e
mono MacDMInstallManager.exe "$1"
code=$?
kill $sc
echo "Exit code $code. Service Center calls: $work/sc-calls.log"
exit $code
