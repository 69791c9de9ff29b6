# The app that the installer carries; by default the stand-in in stubs/.
APP ?= stubs/RSManager/RSManager.csproj
BUILD := $(CURDIR)/build
PAYLOAD := $(BUILD)/payload.zip

.PHONY: installer payload test

# The app's Release output for win-x64, packed under payload/ into build/payload.zip.
payload:
	rm -rf $(BUILD)/app
	dotnet publish $(APP) -c Release -r win-x64 --self-contained false -o $(BUILD)/app/payload
	dotnet msbuild src/EvneTec.Installer.csproj -nologo -t:PackPayload -p:PayloadSource=$(BUILD)/app -p:PayloadZip=$(PAYLOAD)

# The single-file installer with that payload embedded: build/installer/EvneTec.Installer.exe.
installer: payload
	dotnet publish src -c Release -r win-x64 -p:PayloadZip=$(PAYLOAD) -o $(BUILD)/installer

# The tests' package also holds a folder entry written with Windows separators.
test: payload
	python3 -c 'import zipfile; zipfile.ZipFile("$(PAYLOAD)", "a").writestr("payload\\lib\\", "")'
	dotnet test tests -p:PayloadZip=$(PAYLOAD)
