#!/usr/bin/env bash
# STAND-IN config: builds DIR/config/ with every file ToolPaths names, from Debian's packages and the
# stand-ins in stubs/ (bundletool, two library packs with blank placeholder files). Usage: make-config.sh DIR
set -euo pipefail
DIR=${1:?usage: make-config.sh DIR}
HERE=$(cd "$(dirname "$0")" && pwd)
CONFIG="$DIR/config"

if ! command -v aapt2 >/dev/null || ! command -v apktool >/dev/null || ! command -v apksigner >/dev/null \
   || ! command -v javac >/dev/null || [ ! -f /usr/share/android-framework-res/framework-res.apk ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq aapt apktool apksigner android-framework-res default-jdk-headless
fi

TMP=$(mktemp -d)
trap 'rm -rf "$TMP"' EXIT
mkdir -p "$CONFIG" "$TMP/pack" "$TMP/apktool"

# merge_jars OUT MAIN JAR...: one runnable jar; META-INF/services files are joined, signatures dropped.
merge_jars() {
  local out=$1 main=$2 tree="$TMP/tree"; shift 2
  rm -rf "$tree" "$TMP/services"; mkdir -p "$tree" "$TMP/services"
  for j in "$@"; do
    rm -rf "$TMP/x"; mkdir "$TMP/x"
    (cd "$TMP/x" && jar xf "$(readlink -f "$j")")
    for s in "$TMP/x/META-INF/services"/*; do
      [ -f "$s" ] && cat "$s" >> "$TMP/services/$(basename "$s")"
    done
    rm -rf "$TMP/x/META-INF"
    cp -r "$TMP/x/." "$tree/"
  done
  mkdir -p "$tree/META-INF" && cp -r "$TMP/services" "$tree/META-INF/services"
  jar --create --file "$out" --main-class "$main" -C "$tree" .
}

# aapt.dll: aapt2, android.jar (the platform resource table), catalog.json and one zip per library.
cp "$(readlink -f "$(command -v aapt2)")" "$TMP/pack/aapt2"
cp /usr/share/android-framework-res/framework-res.apk "$TMP/pack/android.jar"
cat > "$TMP/pack/catalog.json" <<'JSON'
[
  { "id": "basic", "title": "Basic (stand-in library)", "minSdk": null },
  { "id": "ads", "title": "Ads (stand-in library, min SDK 21)", "minSdk": 21 }
]
JSON
for lib in basic ads; do
  mkdir -p "$TMP/$lib/assets" "$TMP/$lib/lib/arm64-v8a"
  cat > "$TMP/$lib/AndroidManifest.xml" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<!-- STAND-IN library template: {package} {versionCode} {versionName} {minSdk} {targetSdk} are filled in. -->
<manifest xmlns:android="http://schemas.android.com/apk/res/android"
    package="{package}" android:versionCode="{versionCode}" android:versionName="{versionName}">
    <uses-sdk android:minSdkVersion="{minSdk}" android:targetSdkVersion="{targetSdk}"/>
    <uses-permission android:name="android.permission.INTERNET"/>
    <application android:icon="@drawable/icon" android:label="{package}">
        <activity android:name=".main" android:exported="true">
            <intent-filter>
                <action android:name="android.intent.action.MAIN"/>
                <category android:name="android.intent.category.LAUNCHER"/>
            </intent-filter>
        </activity>
    </application>
</manifest>
XML
  : > "$TMP/$lib/assets/$lib-placeholder.txt"
  : > "$TMP/$lib/lib/arm64-v8a/lib$lib-placeholder.so"
  jar --create --no-manifest --file "$TMP/pack/$lib.zip" -C "$TMP/$lib" .
done
rm -f "$CONFIG/aapt.dll" && jar --create --no-manifest --file "$CONFIG/aapt.dll" -C "$TMP/pack" .

# apktool.dll: a zip holding one runnable apktool.jar.
merge_jars "$TMP/apktool/apktool.jar" brut.apktool.Main /usr/share/apktool/*.jar
rm -f "$CONFIG/apktool.dll" && jar --create --no-manifest --file "$CONFIG/apktool.dll" -C "$TMP/apktool" apktool.jar

merge_jars "$CONFIG/apksigner.jar" com.android.apksigner.ApkSignerTool /usr/share/java/apksigner.jar /usr/share/java/apksig.jar

mkdir -p "$TMP/bundletool"
javac -d "$TMP/bundletool" "$HERE/bundletool/BundleTool.java"
jar --create --file "$CONFIG/bundletool.jar" --main-class BundleTool -C "$TMP/bundletool" .
echo '{}' > "$CONFIG/BundleConfig.json"

[ -f "$CONFIG/debug.keystore" ] || keytool -genkeypair -keystore "$CONFIG/debug.keystore" -storepass android \
  -keypass android -alias androiddebugkey -keyalg RSA -keysize 2048 -validity 10000 -dname "CN=Android Debug,O=Android,C=US"
echo "config ready: $CONFIG"
