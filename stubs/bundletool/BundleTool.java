// STAND-IN for bundletool, not the real tool: only "build-bundle" (--modules, --output, --config) and
// "build-apks" (--bundle, --output, --mode=universal, --aapt2). The bundle holds the module's files under
// base/ and the config as BundleConfig.json; the universal apk is made with "aapt2 convert --output-format
// binary" from the module's manifest, resources.pb and res/, plus its dex/, lib/, assets/ and root/ files.
import java.io.*;
import java.nio.file.*;
import java.util.*;
import java.util.zip.*;

public class BundleTool {
    public static void main(String[] args) throws Exception {
        Map<String, String> flags = new HashMap<>();
        for (int i = 1; i < args.length; i++) {
            String[] kv = args[i].replaceFirst("^--", "").split("=", 2);
            flags.put(kv[0], kv.length > 1 ? kv[1] : "");
        }
        String command = args.length > 0 ? args[0] : "";
        if (command.equals("build-bundle")) buildBundle(need(flags, "modules"), need(flags, "output"), flags.get("config"));
        else if (command.equals("build-apks")) buildApks(need(flags, "bundle"), need(flags, "output"), flags.getOrDefault("mode", ""), need(flags, "aapt2"));
        else fail("unsupported command '" + command + "' (this stand-in has build-bundle and build-apks)");
    }

    static String need(Map<String, String> flags, String name) {
        String v = flags.get(name);
        if (v == null || v.isEmpty()) fail("--" + name + " is required");
        return v;
    }

    static void fail(String message) {
        System.err.println("[BT:stand-in] Error: " + message);
        System.exit(1);
    }

    static void buildBundle(String modules, String output, String config) throws IOException {
        if (modules.contains(",")) fail("only one module (base) is supported");
        if (Files.exists(Paths.get(output))) fail("file '" + output + "' already exists");
        try (ZipOutputStream out = new ZipOutputStream(new FileOutputStream(output));
             ZipFile module = new ZipFile(modules)) {
            if (module.getEntry("manifest/AndroidManifest.xml") == null) fail("module has no manifest/AndroidManifest.xml");
            for (ZipEntry e : Collections.list(module.entries()))
                if (!e.isDirectory()) copy(module, e, out, "base/" + e.getName());
            if (config != null) put(out, "BundleConfig.json", Files.readAllBytes(Paths.get(config)));
        }
    }

    static void buildApks(String bundle, String output, String mode, String aapt2) throws Exception {
        if (!mode.equals("universal")) fail("only --mode=universal is supported");
        Path tmp = Files.createTempDirectory("bundletool");
        Path proto = tmp.resolve("proto.apk"), binary = tmp.resolve("binary.apk"), universal = tmp.resolve("universal.apk");
        try (ZipFile aab = new ZipFile(bundle)) {
            try (ZipOutputStream out = new ZipOutputStream(new FileOutputStream(proto.toFile()))) {
                for (ZipEntry e : Collections.list(aab.entries())) {
                    String n = e.getName();
                    if (n.equals("base/manifest/AndroidManifest.xml")) copy(aab, e, out, "AndroidManifest.xml");
                    else if (n.equals("base/resources.pb") || (n.startsWith("base/res/") && !e.isDirectory())) copy(aab, e, out, n.substring(5));
                }
            }
            Process p = new ProcessBuilder(aapt2, "convert", "--output-format", "binary", "-o", binary.toString(), proto.toString())
                    .inheritIO().start();
            if (p.waitFor() != 0) fail("aapt2 convert failed");
            try (ZipOutputStream out = new ZipOutputStream(new FileOutputStream(universal.toFile()));
                 ZipFile converted = new ZipFile(binary.toFile())) {
                for (ZipEntry e : Collections.list(converted.entries())) copy(converted, e, out, e.getName());
                for (ZipEntry e : Collections.list(aab.entries())) {
                    String n = e.getName();
                    if (e.isDirectory()) continue;
                    if (n.startsWith("base/dex/")) copy(aab, e, out, n.substring(9));
                    else if (n.startsWith("base/lib/") || n.startsWith("base/assets/")) copy(aab, e, out, n.substring(5));
                    else if (n.startsWith("base/root/")) copy(aab, e, out, n.substring(10));
                }
            }
            try (ZipOutputStream out = new ZipOutputStream(new FileOutputStream(output))) {
                put(out, "universal.apk", Files.readAllBytes(universal));
            }
        } finally {
            for (Path f : new Path[] { proto, binary, universal }) Files.deleteIfExists(f);
            Files.deleteIfExists(tmp);
        }
    }

    // Keeps each entry's method: stored entries (resources.arsc, .so) stay stored.
    static void copy(ZipFile from, ZipEntry e, ZipOutputStream out, String name) throws IOException {
        ZipEntry n = new ZipEntry(name);
        if (e.getMethod() == ZipEntry.STORED) {
            n.setMethod(ZipEntry.STORED);
            n.setSize(e.getSize());
            n.setCompressedSize(e.getSize());
            n.setCrc(e.getCrc());
        }
        out.putNextEntry(n);
        try (InputStream in = from.getInputStream(e)) { in.transferTo(out); }
        out.closeEntry();
    }

    static void put(ZipOutputStream out, String name, byte[] data) throws IOException {
        CRC32 crc = new CRC32();
        crc.update(data);
        ZipEntry n = new ZipEntry(name);
        n.setMethod(ZipEntry.STORED);
        n.setSize(data.length);
        n.setCompressedSize(data.length);
        n.setCrc(crc.getValue());
        out.putNextEntry(n);
        out.write(data);
        out.closeEntry();
    }
}
