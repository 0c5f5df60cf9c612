#!/bin/sh
# Sample UninstallMacDM/UninstallMacDMHelper.sh of a Mac DM package: removes the installed agent.
echo "UninstallMacDMHelper.sh $*: removing /Applications/ManagedWorkplace/OnsiteManager"
rm -rf /Applications/ManagedWorkplace/OnsiteManager
