# Builds the updater and the stand-ins of stubs/ into bin/; `make test` runs the tests, `make start` the updater, under Xvfb.
all:
	dotnet build CortexUpdate.csproj
	gcc -shared -fPIC -Wall -o bin/libuser32.so stubs/user32.c -lX11 -lpthread
	gcc -shared -fPIC -Wall -o bin/libshell32.so stubs/shell32.c
	mkdir -p bin/Cortex/Player
	gcc -Wall -o bin/Cortex/Player/CortexPlayer.exe stubs/player.c

test: all
	xvfb-run -a dotnet test tests

start: all
	cd bin && xvfb-run -n 99 -f .Xauthority mono CortexUpdate.exe
