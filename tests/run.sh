#!/usr/bin/env bash
# Builds Program.exe and runs it as its caller does: exit codes, messages and what it opens.
set -u
cd "$(dirname "$0")/.."
export LANG=C.UTF-8
dotnet build -nologo -v q || exit 1
exe=$PWD/bin/Debug/net48/Program.exe
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
# Only text/plain has a program, one that copies the file it opens.
mkdir "$tmp/applications"
printf '[Desktop Entry]\nType=Application\nName=Copy\nExec=cp %%f %s/copy\n' "$tmp" \
    > "$tmp/applications/copy.desktop"
printf '[Default Applications]\ntext/plain=copy.desktop\n' > "$tmp/mimeapps.list"
export XDG_DATA_HOME=$tmp XDG_CONFIG_HOME=$tmp XDG_DATA_DIRS=$tmp XDG_CONFIG_DIRS=$tmp
text="$tmp/a 文件.txt"
echo hello > "$text"
printf '\0\1\2\377' > "$tmp/data"

# run ANSWER ARGS...: Program.exe under a display, ANSWER on its standard input.
run() {
    local answer=$1
    shift
    printf '%s\n' "$answer" | xvfb-run -a mono "$exe" "$@" > "$tmp/out" 2> "$tmp/err"
    code=$?
}
# is CODE [TEXT]: the last run ended with CODE, TEXT on standard error.
is() {
    [ "$code" = "$1" ] && [[ $(cat "$tmp/err") == *"${2:-}"* ]]
}

test_check() {
    run '' --check && is 0 && [ "$(wc -l < "$tmp/out")" = 1 ] && grep -q '/1$' "$tmp/out"
}
test_missing_path() {
    run '' && is 3 文件不存在 && run '' "$tmp/none" && is 3 文件不存在
}
test_open() {
    run '' "$text" && is 0 && cmp -s "$text" "$tmp/copy"
}
test_folder_not_opened() {
    run '' "$tmp" && is 4 文件夹
}
test_unopened_file_falls_through_to_chooser() {
    run cat "$tmp/data" && is 0 && cmp -s "$tmp/data" "$tmp/out"
}
test_choose() {
    run cat "$text" --choose && is 0 && cmp -s "$text" "$tmp/out" &&
        run '' "$text" --choose && is 2 &&
        run no-such-program "$text" --choose && is 5 错误码
}
test_no_display() {
    env -u DISPLAY mono "$exe" "$text" < /dev/null 2> "$tmp/err"
    code=$?
    is 6 打开失败
}

passed=0
failed=0
for test in $(compgen -A function test_); do
    if $test; then
        passed=$((passed + 1))
    else
        failed=$((failed + 1))
        echo "FAIL: $test (exit $code)" >&2
        cat "$tmp/err" >&2
    fi
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
