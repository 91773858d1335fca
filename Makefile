# Builds the program, the winmm stand-in (stubs/winmm.c, a plain stand-in for the sound mixer
# device) and the tests. `make test` runs the tests, `make run` starts the program.
RUN_KEY = $(HOME)/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run

all: bin/libwinmm.so
	xbuild /nologo /verbosity:minimal tests/Tests.csproj

bin/libwinmm.so: stubs/winmm.c
	mkdir -p bin
	gcc -shared -fPIC -Wall -o $@ stubs/winmm.c

# Under Xvfb, with a fresh HOME so that no user's registry is touched
test: all
	HOME=$$(mktemp -d) LD_LIBRARY_PATH=$(CURDIR)/bin xvfb-run -a nunit-console -nologo -noresult tests/bin/TrayMC.Tests.dll

# Mono's registry starts without the Run key that Windows always has: make it first
run: all
	mkdir -p $(RUN_KEY)
	LD_LIBRARY_PATH=$(CURDIR)/bin mono bin/TrayMC.exe

.PHONY: all test run
