#!/bin/bash
# Starts the program the way the web site does, against the stand-ins (see README):
#   ./start.sh /AccId:1001 /EmpHash:E001 /EmpName:%E5%BC%A0%E4%B8%89 /EditMode:0
# The file service stand-in runs on 127.0.0.1:$WXDOC_PORT (8090) with a copy of the sample data in
# $WXDOC_RUN (~/.wxdoc), and the PDF signing stand-in is registered in $WXDOC_RUN/registry.
set -e
cd "$(dirname "$0")"
PORT=${WXDOC_PORT:-8090}
RUN=${WXDOC_RUN:-$HOME/.wxdoc}
[ -f src/bin/Debug/net48/WxDocEditor.exe ] || dotnet build src/WxDocEditor.csproj >&2
[ -f stubs/FileService/bin/Debug/net48/FileService.exe ] || dotnet build stubs/FileService/FileService.csproj >&2
[ -d "$RUN/data" ] || { mkdir -p "$RUN"; cp -r stubs/FileService/data "$RUN/data"; }
export MONO_REGISTRY_PATH="$RUN/registry"
KEY="$MONO_REGISTRY_PATH/ClassesRoot/applications/istylepdf.exe/shell/open/command"
mkdir -p "$KEY"
echo "<values><value name=\"\" type=\"string\">&quot;$PWD/stubs/pdfsigner/iStylePDF&quot; &quot;%1&quot;</value></values>" > "$KEY/values.xml"
if ! (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
    nohup mono stubs/FileService/bin/Debug/net48/FileService.exe "$PORT" "$RUN/data" >> "$RUN/fileservice.log" 2>&1 &
    sleep 1
fi
# Mono knows another process by its executable's name: a copy of mono named WxDocEditor lets the
# program's single-instance check see a running instance, as it does on Windows.
MONO=$(readlink -f "$(command -v mono)")
[ -x "$RUN/WxDocEditor" ] || ln -f "$MONO" "$RUN/WxDocEditor" 2>/dev/null || cp "$MONO" "$RUN/WxDocEditor"
export DISPLAY=${DISPLAY:-:99} MONO_IOMAP=all
exec "$RUN/WxDocEditor" src/bin/Debug/net48/WxDocEditor.exe "/EAP:http%3A%2F%2F127.0.0.1%3A$PORT" /dbno:1 "$@"
