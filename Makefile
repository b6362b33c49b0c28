MCS = mcs
REFS = -r:System.Xml -r:ICSharpCode.SharpZipLib
SOURCES = $(shell find src -name '*.cs')
# The tests build the program's classes into their own assembly, since LRFFile is internal;
# the GUI itself is left out.
TEST_SOURCES = $(filter-out src/BookListGenGUI.cs,$(SOURCES)) $(wildcard tests/*.cs)

all: BookListGen.exe

BookListGen.exe: $(SOURCES) src/booklistgengui.glade
	$(MCS) -target:winexe -out:$@ -pkg:gtk-sharp-2.0 -pkg:glade-sharp-2.0 $(REFS) \
		-resource:src/booklistgengui.glade,booklistgengui.glade $(SOURCES)

BookListGen.Tests.dll: $(TEST_SOURCES)
	$(MCS) -target:library -out:$@ -pkg:nunit $(REFS) $(TEST_SOURCES)

check: BookListGen.exe BookListGen.Tests.dll
	nunit-console -nologo -noresult BookListGen.Tests.dll

run: BookListGen.exe
	mono BookListGen.exe

clean:
	rm -f BookListGen.exe BookListGen.Tests.dll

.PHONY: all check run clean
