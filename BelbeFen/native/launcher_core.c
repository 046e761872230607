/*
 * launcher_core: the launcher's native core (NativeMethods.cs imports every export here).
 * Built by BelbeFen.csproj (target BuildLauncherCore) with gcc into liblauncher_core.so, the name
 * Mono resolves for DllImport("launcher_core"). Uses OpenSSL libcrypto and cJSON.
 *
 * Conventions: strings in and out are UTF-8. Every string returned is malloc'ed here and released
 * with free_string; NULL means failure. Hex output is lowercase. AES-256-GCM blobs below are always
 * laid out as nonce (12 bytes) | ciphertext | tag (16 bytes).
 *
 * Machine id (get_hwid): lowercase hex SHA-256 of "launcher_core hwid:" followed by the first line
 * of /etc/machine-id (or /var/lib/dbus/machine-id). NULL when neither can be read.
 *
 * Saved session (encrypt_save / decrypt_load): the file is "LCS1" then an AES-256-GCM blob of the
 * session text; the key is SHA-256 of "launcher_core session:" followed by the hwid, so the file only
 * opens with the hwid it was saved with.
 *
 * Log line (encrypt_log_line): base64 of an AES-256-GCM blob of the line; the key is SHA-256 of
 * "launcher_core log".
 *
 * Session secret (generate_session_secret): 32 random bytes as 64 hex characters.
 *
 * Game package (.bgpkg), as served at package_url with package_sha256, package_key, package_entry:
 *   bytes 0..7    ASCII "BGPKG001"
 *   bytes 8..     an AES-256-GCM blob (nonce | ciphertext | tag, no additional data)
 *   package_sha256 = hex SHA-256 of the whole file as downloaded (magic included; any letter case)
 *   package_key    = standard base64 (with padding) of the 32-byte AES key itself
 *   plaintext      = UTF-8 JSON object
 *                    {"slug":"...","version":"...","entry":"index.html","files":{"<path>":"<base64>",...}}
 *                    paths are relative, '/'-separated, with no empty, "." or ".." segment and no '\'.
 * A package passes when the hash matches, the key opens it, slug, version and entry equal the
 * expected ones (an empty expected slug, version or entry is not compared) and the entry is one of
 * the files. validate_bgpkg returns 0 or: -1 missing argument or unreadable file, -2 hash mismatch,
 * -3 key is not base64 of 32 bytes, -4 not a package (magic or size), -5 key does not open it,
 * -6 content is not the JSON above, -7 slug, -8 version, -9 entry mismatch or entry not a file,
 * -10 unsafe file path or bad base64 file content.
 * decrypt_bgpkg_files returns {"ok":true,"slug","version","entry","files":{"<path>":"<base64>"}};
 * extract_bgpkg_to_dir writes the files under outputDir and returns
 * {"ok":true,"slug","version","entry","root":"<outputDir>","files":["<path>",...]};
 * both return {"ok":false,"error":"...","code":n} when validation fails.
 *
 * Backend replies (decode_launcher_api_response): a JSON object with a boolean "ok" becomes
 * {"ok":..,"data":<data as sent, when sent>,"error":<string or null>}; anything else becomes
 * {"ok":false,"error":"invalid api response"}.
 */
#include <ctype.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <cjson/cJSON.h>
#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

#define EXPORT __attribute__((visibility("default")))
#define NONCE_LEN 12
#define TAG_LEN 16
#define PKG_MAGIC "BGPKG001"
#define SAVE_MAGIC "LCS1"

static char *to_hex(const unsigned char *b, size_t n)
{
    char *r = malloc(n * 2 + 1);
    if (!r) return NULL;
    for (size_t i = 0; i < n; i++) sprintf(r + i * 2, "%02x", b[i]);
    r[n * 2] = 0;
    return r;
}

static int sha256(const void *data, size_t n, unsigned char out[32])
{
    return EVP_Digest(data, n, out, NULL, EVP_sha256(), NULL) == 1;
}

static int sha256_labelled(const char *label, const char *text, unsigned char out[32])
{
    size_t a = strlen(label), b = strlen(text);
    char *buf = malloc(a + b + 1);
    if (!buf) return 0;
    memcpy(buf, label, a);
    memcpy(buf + a, text, b + 1);
    int ok = sha256(buf, a + b, out);
    free(buf);
    return ok;
}

static unsigned char *read_all(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    size_t cap = 65536, n = 0, got;
    unsigned char *buf = malloc(cap);
    while (buf && (got = fread(buf + n, 1, cap - n, f)) > 0) {
        n += got;
        if (n == cap) {
            unsigned char *grown = realloc(buf, cap *= 2);
            if (!grown) { free(buf); buf = NULL; }
            else buf = grown;
        }
    }
    if (buf && ferror(f)) { free(buf); buf = NULL; }
    fclose(f);
    *len = n;
    return buf;
}

static int write_all(const char *path, const void *data, size_t len)
{
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    int ok = fwrite(data, 1, len, f) == len;
    return (fclose(f) == 0) && ok;
}

/* AES-256-GCM: out receives nonce | ciphertext | tag (len + 28 bytes). */
static unsigned char *gcm_seal(const unsigned char key[32], const unsigned char *pt, size_t len, size_t *out_len)
{
    unsigned char *out = malloc(len + NONCE_LEN + TAG_LEN);
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int n = 0, ok = out && ctx && RAND_bytes(out, NONCE_LEN) == 1
        && EVP_EncryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, out) == 1
        && EVP_EncryptUpdate(ctx, out + NONCE_LEN, &n, pt, (int)len) == 1
        && EVP_EncryptFinal_ex(ctx, out + NONCE_LEN + n, &n) == 1
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_LEN, out + NONCE_LEN + len) == 1;
    EVP_CIPHER_CTX_free(ctx);
    if (!ok) { free(out); return NULL; }
    *out_len = len + NONCE_LEN + TAG_LEN;
    return out;
}

/* Opens a blob from gcm_seal; the plaintext gets a terminating zero. NULL when the tag fails. */
static unsigned char *gcm_open(const unsigned char key[32], const unsigned char *in, size_t len, size_t *out_len)
{
    if (len < NONCE_LEN + TAG_LEN) return NULL;
    size_t ct_len = len - NONCE_LEN - TAG_LEN;
    unsigned char *out = malloc(ct_len + 1);
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int n = 0, ok = out && ctx
        && EVP_DecryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, in) == 1
        && EVP_DecryptUpdate(ctx, out, &n, in + NONCE_LEN, (int)ct_len) == 1
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_LEN, (void *)(in + len - TAG_LEN)) == 1
        && EVP_DecryptFinal_ex(ctx, out + n, &n) == 1;
    EVP_CIPHER_CTX_free(ctx);
    if (!ok) { free(out); return NULL; }
    out[ct_len] = 0;
    *out_len = ct_len;
    return out;
}

static char *base64_encode(const unsigned char *b, size_t n)
{
    char *r = malloc(4 * ((n + 2) / 3) + 1);
    if (r) EVP_EncodeBlock((unsigned char *)r, b, (int)n);
    return r;
}

/* Standard base64 with padding; NULL when the text is not that. */
static unsigned char *base64_decode(const char *s, size_t *out_len)
{
    size_t n = strlen(s);
    if (n % 4 != 0) return NULL;
    unsigned char *r = malloc(n / 4 * 3 + 1);
    if (!r) return NULL;
    int got = EVP_DecodeBlock(r, (const unsigned char *)s, (int)n);
    if (got < 0) { free(r); return NULL; }
    size_t pad = (n && s[n - 1] == '=') + (n > 1 && s[n - 2] == '=');
    *out_len = (size_t)got - pad;
    return r;
}

static char *print_and_delete(cJSON *o)
{
    char *r = o ? cJSON_PrintUnformatted(o) : NULL;
    cJSON_Delete(o);
    return r;
}

static const char *str_of(const cJSON *o, const char *key)
{
    const cJSON *v = cJSON_GetObjectItemCaseSensitive(o, key);
    return cJSON_IsString(v) ? v->valuestring : NULL;
}

/* Absent, null or a string: what a C# string property accepts. */
static int opt_str(const cJSON *o, const char *key)
{
    const cJSON *v = cJSON_GetObjectItemCaseSensitive(o, key);
    return !v || cJSON_IsNull(v) || cJSON_IsString(v);
}

/* Absent or a whole number: what a C# int property accepts. */
static int opt_int(const cJSON *o, const char *key)
{
    const cJSON *v = cJSON_GetObjectItemCaseSensitive(o, key);
    return !v || (cJSON_IsNumber(v) && v->valuedouble == (double)(long long)v->valuedouble);
}

static int blank(const char *s)
{
    if (!s) return 1;
    while (*s && isspace((unsigned char)*s)) s++;
    return *s == 0;
}

static int is_hex64(const char *s)
{
    if (!s || strlen(s) != 64) return 0;
    for (; *s; s++) if (!isxdigit((unsigned char)*s)) return 0;
    return 1;
}

static int is_http_url(const char *s)
{
    return s && ((strncasecmp(s, "http://", 7) == 0 && s[7]) || (strncasecmp(s, "https://", 8) == 0 && s[8]));
}

static int safe_relative_path(const char *p)
{
    if (!p || !*p || *p == '/' || strchr(p, '\\')) return 0;
    for (const char *seg = p; seg;) {
        const char *end = strchr(seg, '/');
        size_t n = end ? (size_t)(end - seg) : strlen(seg);
        if (n == 0 || (n == 1 && seg[0] == '.') || (n == 2 && seg[0] == '.' && seg[1] == '.')) return 0;
        seg = end ? end + 1 : NULL;
    }
    return 1;
}

static int key_from_base64(const char *key_b64, unsigned char key[32])
{
    size_t n = 0;
    unsigned char *k = key_b64 ? base64_decode(key_b64, &n) : NULL;
    int ok = k && n == 32;
    if (ok) memcpy(key, k, 32);
    if (k) OPENSSL_cleanse(k, n);
    free(k);
    return ok;
}

/* Dotted numeric version ("v1.2.3", "1.2.3-beta"): up to 4 parts, missing parts are 0. */
static int parse_version(const char *s, long parts[4])
{
    if (!s) return 0;
    while (isspace((unsigned char)*s)) s++;
    if (*s == 'v' || *s == 'V') s++;
    if (!isdigit((unsigned char)*s)) return 0;
    memset(parts, 0, 4 * sizeof(long));
    for (int i = 0; i < 4; i++) {
        char *end;
        parts[i] = strtol(s, &end, 10);
        if (*end != '.' || !isdigit((unsigned char)end[1])) break;
        s = end + 1;
    }
    return 1;
}

static int compare_versions(const long a[4], const long b[4])
{
    for (int i = 0; i < 4; i++)
        if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1;
    return 0;
}

static void url_encode_append(char *out, const char *s)
{
    out += strlen(out);
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (isalnum(c) || c == '-' || c == '_' || c == '.' || c == '~') *out++ = (char)c;
        else out += sprintf(out, "%%%02X", c);
    }
    *out = 0;
}

EXPORT void free_string(char *ptr)
{
    free(ptr);
}

EXPORT char *get_hwid(void)
{
    static const char *paths[] = { "/etc/machine-id", "/var/lib/dbus/machine-id" };
    for (size_t i = 0; i < 2; i++) {
        char line[256] = { 0 };
        FILE *f = fopen(paths[i], "r");
        if (!f) continue;
        int got = fgets(line, sizeof line, f) != NULL;
        fclose(f);
        line[strcspn(line, "\r\n")] = 0;
        unsigned char md[32];
        if (got && !blank(line) && sha256_labelled("launcher_core hwid:", line, md)) return to_hex(md, 32);
    }
    return NULL;
}

/* Nothing in the launcher says what an unfit environment is, so none is rejected. */
EXPORT int check_environment(void)
{
    return 0;
}

/* 0 on success, -1 on failure. */
EXPORT int encrypt_save(const char *path, const char *data, const char *hwid)
{
    unsigned char key[32];
    if (!path || !data || !hwid || !sha256_labelled("launcher_core session:", hwid, key)) return -1;
    size_t blob_len = 0;
    unsigned char *blob = gcm_seal(key, (const unsigned char *)data, strlen(data), &blob_len);
    OPENSSL_cleanse(key, sizeof key);
    if (!blob) return -1;
    unsigned char *file = malloc(blob_len + 4);
    int ok = file != NULL;
    if (ok) {
        memcpy(file, SAVE_MAGIC, 4);
        memcpy(file + 4, blob, blob_len);
        ok = write_all(path, file, blob_len + 4);
    }
    free(file);
    free(blob);
    return ok ? 0 : -1;
}

EXPORT char *decrypt_load(const char *path, const char *hwid)
{
    unsigned char key[32];
    size_t len = 0, pt_len = 0;
    if (!path || !hwid || !sha256_labelled("launcher_core session:", hwid, key)) return NULL;
    unsigned char *file = read_all(path, &len);
    unsigned char *pt = file && len >= 4 && memcmp(file, SAVE_MAGIC, 4) == 0
        ? gcm_open(key, file + 4, len - 4, &pt_len) : NULL;
    OPENSSL_cleanse(key, sizeof key);
    free(file);
    return (char *)pt;
}

EXPORT char *sha256_text(const char *text)
{
    unsigned char md[32];
    return text && sha256(text, strlen(text), md) ? to_hex(md, 32) : NULL;
}

EXPORT char *sha256_file(const char *path)
{
    size_t len = 0;
    unsigned char md[32], *data = path ? read_all(path, &len) : NULL;
    int ok = data && sha256(data, len, md);
    free(data);
    return ok ? to_hex(md, 32) : NULL;
}

/* 1 equal, 0 unequal, -1 missing argument; the time does not depend on where the texts differ. */
EXPORT int constant_time_equals(const char *left, const char *right)
{
    if (!left || !right) return -1;
    size_t a = strlen(left), b = strlen(right);
    if (a != b) return 0;
    return CRYPTO_memcmp(left, right, a) == 0 ? 1 : 0;
}

/* 1 when the file's SHA-256 equals the expected hex (any letter case), 0 when not, -1 on error. */
EXPORT int verify_file_sha256(const char *path, const char *expected)
{
    if (!expected) return -1;
    char *actual = sha256_file(path);
    if (!actual) return -1;
    int ok = strlen(expected) == 64 && strncasecmp(actual, expected, 64) == 0;
    free(actual);
    return ok ? 1 : 0;
}

/* Checks a package (codes at the top); on 0 *out holds its parsed content. */
static int open_bgpkg(const char *path, const char *key_b64, const char *sha, const char *entry,
                      const char *slug, const char *version, cJSON **out)
{
    unsigned char key[32], md[32];
    size_t len = 0, pt_len = 0;
    *out = NULL;
    if (!path || !key_b64 || !sha) return -1;
    unsigned char *file = read_all(path, &len);
    if (!file) return -1;
    char *actual = sha256(file, len, md) ? to_hex(md, 32) : NULL;
    int code = !actual || strlen(sha) != 64 || strncasecmp(actual, sha, 64) != 0 ? -2
        : !key_from_base64(key_b64, key) ? -3
        : len < 8 + NONCE_LEN + TAG_LEN || memcmp(file, PKG_MAGIC, 8) != 0 ? -4 : 0;
    free(actual);
    unsigned char *pt = code == 0 ? gcm_open(key, file + 8, len - 8, &pt_len) : NULL;
    OPENSSL_cleanse(key, sizeof key);
    free(file);
    if (code) return code;
    if (!pt) return -5;
    cJSON *pkg = cJSON_ParseWithLength((const char *)pt, pt_len);
    free(pt);
    const cJSON *files = cJSON_GetObjectItemCaseSensitive(pkg, "files");
    const char *p_slug = str_of(pkg, "slug"), *p_version = str_of(pkg, "version"), *p_entry = str_of(pkg, "entry");
    code = !cJSON_IsObject(pkg) || !cJSON_IsObject(files) || !p_slug || !p_version || !p_entry ? -6
        : !blank(slug) && strcmp(slug, p_slug) != 0 ? -7
        : !blank(version) && strcmp(version, p_version) != 0 ? -8
        : (!blank(entry) && strcmp(entry, p_entry) != 0) || !cJSON_IsString(cJSON_GetObjectItemCaseSensitive(files, p_entry)) ? -9 : 0;
    const cJSON *f;
    cJSON_ArrayForEach(f, files) {
        size_t n;
        unsigned char *b = code == 0 && cJSON_IsString(f) ? base64_decode(f->valuestring, &n) : NULL;
        if (code == 0 && (!b || !safe_relative_path(f->string))) code = -10;
        free(b);
    }
    if (code) cJSON_Delete(pkg);
    else *out = pkg;
    return code;
}

static char *bgpkg_error(int code)
{
    static const char *messages[] = { "", "package file could not be read", "package hash mismatch",
        "package key is invalid", "not a game package", "package key does not open the package",
        "package content is invalid", "package slug mismatch", "package version mismatch",
        "package entry mismatch", "package file entry is invalid" };
    cJSON *o = cJSON_CreateObject();
    cJSON_AddFalseToObject(o, "ok");
    cJSON_AddStringToObject(o, "error", messages[-code]);
    cJSON_AddNumberToObject(o, "code", code);
    return print_and_delete(o);
}

static cJSON *bgpkg_result(cJSON *pkg)
{
    cJSON *o = cJSON_CreateObject();
    cJSON_AddTrueToObject(o, "ok");
    cJSON_AddStringToObject(o, "slug", str_of(pkg, "slug"));
    cJSON_AddStringToObject(o, "version", str_of(pkg, "version"));
    cJSON_AddStringToObject(o, "entry", str_of(pkg, "entry"));
    return o;
}

EXPORT int validate_bgpkg(const char *path, const char *key_b64, const char *sha, const char *entry,
                          const char *slug, const char *version)
{
    cJSON *pkg;
    int code = open_bgpkg(path, key_b64, sha, entry, slug, version, &pkg);
    cJSON_Delete(pkg);
    return code;
}

EXPORT char *decrypt_bgpkg_files(const char *path, const char *key_b64, const char *sha, const char *entry,
                                 const char *slug, const char *version)
{
    cJSON *pkg;
    int code = open_bgpkg(path, key_b64, sha, entry, slug, version, &pkg);
    if (code) return bgpkg_error(code);
    cJSON *o = bgpkg_result(pkg);
    cJSON_AddItemToObject(o, "files", cJSON_DetachItemFromObjectCaseSensitive(pkg, "files"));
    cJSON_Delete(pkg);
    return print_and_delete(o);
}

static int make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++) {
        if (*p != '/') continue;
        *p = 0;
        int ok = mkdir(path, 0755) == 0 || errno == EEXIST;
        *p = '/';
        if (!ok) return 0;
    }
    return mkdir(path, 0755) == 0 || errno == EEXIST;
}

EXPORT char *extract_bgpkg_to_dir(const char *path, const char *key_b64, const char *sha, const char *entry,
                                  const char *slug, const char *version, const char *output_dir)
{
    cJSON *pkg;
    if (blank(output_dir)) return NULL;
    int code = open_bgpkg(path, key_b64, sha, entry, slug, version, &pkg);
    if (code) return bgpkg_error(code);
    cJSON *o = bgpkg_result(pkg), *names = cJSON_AddArrayToObject(o, "files");
    cJSON_AddStringToObject(o, "root", output_dir);
    const cJSON *f;
    int ok = 1;
    cJSON_ArrayForEach(f, cJSON_GetObjectItemCaseSensitive(pkg, "files")) {
        size_t n = 0;
        unsigned char *data = base64_decode(f->valuestring, &n);
        char *target = malloc(strlen(output_dir) + strlen(f->string) + 2);
        if (data && target) {
            sprintf(target, "%s/%s", output_dir, f->string);
            char *slash = strrchr(target, '/');
            *slash = 0;
            ok = make_dirs(target);
            *slash = '/';
            ok = ok && write_all(target, data, n);
        }
        ok = ok && data && target;
        free(data);
        free(target);
        if (!ok) break;
        cJSON_AddItemToArray(names, cJSON_CreateString(f->string));
    }
    cJSON_Delete(pkg);
    if (ok) return print_and_delete(o);
    cJSON_Delete(o);
    cJSON *err = cJSON_CreateObject();
    cJSON_AddFalseToObject(err, "ok");
    cJSON_AddStringToObject(err, "error", "package files could not be written");
    return print_and_delete(err);
}

EXPORT char *generate_session_secret(void)
{
    unsigned char b[32];
    return RAND_bytes(b, sizeof b) == 1 ? to_hex(b, sizeof b) : NULL;
}

EXPORT char *encrypt_log_line(const char *plaintext)
{
    unsigned char key[32];
    size_t n = 0;
    if (!plaintext || !sha256_labelled("launcher_core log", "", key)) return NULL;
    unsigned char *blob = gcm_seal(key, (const unsigned char *)plaintext, strlen(plaintext), &n);
    char *r = blob ? base64_encode(blob, n) : NULL;
    free(blob);
    return r;
}

/* A JSON object of string fields given as name/value pairs; NULL if any value is missing. */
static cJSON *string_object(int count, const char *const *pairs)
{
    cJSON *o = cJSON_CreateObject();
    for (int i = 0; i < count; i++) {
        if (!pairs[i * 2 + 1]) { cJSON_Delete(o); return NULL; }
        cJSON_AddStringToObject(o, pairs[i * 2], pairs[i * 2 + 1]);
    }
    return o;
}

EXPORT char *build_launcher_login_request(const char *email, const char *password, const char *hwid, const char *device_name)
{
    const char *pairs[] = { "email", email, "password", password, "hwid", hwid, "device_name", device_name };
    return print_and_delete(string_object(4, pairs));
}

EXPORT char *build_launcher_heartbeat_request(const char *session_token, const char *hwid)
{
    const char *pairs[] = { "session_token", session_token, "hwid", hwid };
    return print_and_delete(string_object(2, pairs));
}

EXPORT char *build_launcher_start_game_request(const char *session_token, const char *hwid, int game_id)
{
    const char *pairs[] = { "session_token", session_token, "hwid", hwid };
    cJSON *o = string_object(2, pairs);
    if (o) cJSON_AddNumberToObject(o, "game_id", game_id);
    return print_and_delete(o);
}

EXPORT char *build_launcher_gift_mapping_request(const char *session_token, const char *hwid, const char *game_slug,
                                                 int schema_version, const char *schema_id, const char *mapping_json,
                                                 const char *checksum)
{
    const char *pairs[] = { "session_token", session_token, "hwid", hwid, "game_slug", game_slug,
        "schema_id", schema_id, "mapping_json", mapping_json, "checksum", checksum };
    cJSON *o = string_object(6, pairs);
    if (o) cJSON_AddNumberToObject(o, "schema_version", schema_version);
    return print_and_delete(o);
}

/* logs_json is a JSON value sent as it is under "logs". */
EXPORT char *build_launcher_log_upload_request(const char *session_token, const char *hwid, const char *logs_json)
{
    const char *pairs[] = { "session_token", session_token, "hwid", hwid };
    cJSON *logs = logs_json ? cJSON_Parse(logs_json) : NULL, *o = logs ? string_object(2, pairs) : NULL;
    if (!o) { cJSON_Delete(logs); return NULL; }
    cJSON_AddItemToObject(o, "logs", logs);
    return print_and_delete(o);
}

static char *build_path(const char *base, const char *const *query, int count)
{
    size_t n = strlen(base) + 1;
    for (int i = 0; i < count; i++) {
        if (!query[i * 2 + 1]) return NULL;
        n += strlen(query[i * 2]) + 2 + strlen(query[i * 2 + 1]) * 3;
    }
    char *r = malloc(n);
    if (!r) return NULL;
    strcpy(r, base);
    for (int i = 0; i < count; i++) {
        strcat(r, i ? "&" : "?");
        strcat(r, query[i * 2]);
        strcat(r, "=");
        url_encode_append(r, query[i * 2 + 1]);
    }
    return r;
}

EXPORT char *build_launcher_library_path(const char *hwid)
{
    const char *query[] = { "hwid", hwid };
    return build_path("/api/launcher/library", query, 1);
}

EXPORT char *build_launcher_gift_mapping_path(const char *hwid, const char *game_slug)
{
    const char *query[] = { "hwid", hwid, "game_slug", game_slug };
    return build_path("/api/launcher/gift-mapping", query, 2);
}

EXPORT char *decode_launcher_api_response(const char *raw_json)
{
    cJSON *in = raw_json ? cJSON_Parse(raw_json) : NULL, *o = cJSON_CreateObject();
    const cJSON *ok = cJSON_GetObjectItemCaseSensitive(in, "ok");
    if (!cJSON_IsObject(in) || !cJSON_IsBool(ok)) {
        cJSON_AddFalseToObject(o, "ok");
        cJSON_AddStringToObject(o, "error", "invalid api response");
    } else {
        cJSON_AddBoolToObject(o, "ok", cJSON_IsTrue(ok));
        cJSON *data = cJSON_DetachItemFromObjectCaseSensitive(in, "data");
        if (data) cJSON_AddItemToObject(o, "data", data);
        const char *error = str_of(in, "error");
        if (error) cJSON_AddStringToObject(o, "error", error);
        else cJSON_AddNullToObject(o, "error");
    }
    cJSON_Delete(in);
    return print_and_delete(o);
}

/* Validators: 0 when the fields the launcher reads are there with the types it reads them as. */
EXPORT int validate_launcher_session_data(const char *data_json)
{
    cJSON *d = data_json ? cJSON_Parse(data_json) : NULL;
    const cJSON *user = cJSON_GetObjectItemCaseSensitive(d, "user");
    int code = !cJSON_IsObject(d) ? -1
        : blank(str_of(d, "session_token")) ? -2
        : !opt_str(d, "expires_at") ? -3
        : user && !cJSON_IsNull(user) && (!cJSON_IsObject(user) || !opt_int(user, "id") || !opt_str(user, "email")) ? -4 : 0;
    cJSON_Delete(d);
    return code;
}

EXPORT int validate_launcher_library_data(const char *data_json)
{
    cJSON *d = data_json ? cJSON_Parse(data_json) : NULL;
    const cJSON *games = cJSON_GetObjectItemCaseSensitive(d, "games"), *g;
    int code = !cJSON_IsObject(d) ? -1 : !opt_int(d, "user_id") ? -2 : !cJSON_IsArray(games) ? -3 : 0;
    cJSON_ArrayForEach(g, games) {
        if (code == 0 && (!cJSON_IsObject(g) || !opt_int(g, "id") || !opt_int(g, "game_id") || !opt_str(g, "slug")
            || !opt_str(g, "title") || !opt_str(g, "runtime_type") || !opt_str(g, "package_version")))
            code = -4;
    }
    cJSON_Delete(d);
    return code;
}

/* -6 no package_url, -7 package_sha256 not 64 hex, -8 package_key not base64 of 32 bytes,
 * -9 package_entry not a safe relative path, -10 no package_version, -11 external game without an
 * http(s) external_url. Roblox games carry no package. */
EXPORT int validate_launcher_start_game_data(const char *data_json)
{
    cJSON *d = data_json ? cJSON_Parse(data_json) : NULL;
    const cJSON *g = cJSON_GetObjectItemCaseSensitive(d, "game");
    static const char *strings[] = { "slug", "title", "title_en", "download_url", "external_url", "package_url",
        "package_version", "package_sha256", "package_key", "package_entry", "runtime_type", "roblox_place_id", "roblox_url" };
    int code = !cJSON_IsObject(d) ? -1
        : !opt_str(d, "launch_token") || !opt_str(d, "expires_at") || !opt_str(d, "entitlement_expires_at") ? -2
        : !cJSON_IsObject(g) ? -3
        : !opt_int(g, "id") || !opt_int(g, "package_size") ? -4 : 0;
    for (size_t i = 0; code == 0 && i < sizeof strings / sizeof *strings; i++)
        if (!opt_str(g, strings[i])) code = -5;
    if (code == 0) {
        const char *runtime = str_of(g, "runtime_type");
        unsigned char key[32];
        if (!(runtime && strcasecmp(runtime, "roblox") == 0) && blank(str_of(g, "roblox_url")) && blank(str_of(g, "roblox_place_id"))) {
            if ((runtime && strcasecmp(runtime, "external") == 0) || is_http_url(str_of(g, "external_url")))
                code = is_http_url(str_of(g, "external_url")) ? 0 : -11;
            else
                code = blank(str_of(g, "package_url")) ? -6
                    : !is_hex64(str_of(g, "package_sha256")) ? -7
                    : !key_from_base64(str_of(g, "package_key"), key) ? -8
                    : !safe_relative_path(str_of(g, "package_entry")) ? -9
                    : blank(str_of(g, "package_version")) ? -10 : 0;
            OPENSSL_cleanse(key, sizeof key);
        }
    }
    cJSON_Delete(d);
    return code;
}

/* null data means no mapping saved in the cloud. */
EXPORT int validate_launcher_gift_mapping_data(const char *data_json)
{
    cJSON *d = data_json ? cJSON_Parse(data_json) : NULL;
    int code = cJSON_IsNull(d) ? 0
        : !cJSON_IsObject(d) ? -1
        : !opt_str(d, "mapping_json") ? -2
        : !opt_str(d, "checksum") ? -3
        : !opt_int(d, "schema_version") ? -4
        : !opt_str(d, "game_slug") || !opt_str(d, "schema_id") || !opt_str(d, "updated_at") ? -5 : 0;
    cJSON_Delete(d);
    return code;
}

EXPORT int validate_launcher_version_data(const char *data_json)
{
    cJSON *d = data_json ? cJSON_Parse(data_json) : NULL;
    const char *min = str_of(d, "min_version");
    long v[4];
    int code = !cJSON_IsObject(d) ? -1
        : !parse_version(str_of(d, "latest"), v) ? -2
        : !opt_str(d, "min_version") || (min && !blank(min) && !parse_version(min, v)) ? -3
        : !opt_str(d, "download_url") || !opt_str(d, "sha256") || !opt_str(d, "changelog") ? -4 : 0;
    cJSON_Delete(d);
    return code;
}

/* 2 forced (current below min_version), 1 optional (current below latest), 0 none;
 * -5 current version unreadable, otherwise the validation code of the data (-1 to -4). */
EXPORT int classify_launcher_update(const char *current_version, const char *data_json)
{
    long current[4], latest[4], min[4];
    int code = validate_launcher_version_data(data_json);
    if (code) return code;
    if (!parse_version(current_version, current)) return -5;
    cJSON *d = cJSON_Parse(data_json);
    parse_version(str_of(d, "latest"), latest);
    int forced = parse_version(str_of(d, "min_version"), min) && compare_versions(current, min) < 0;
    cJSON_Delete(d);
    return forced ? 2 : compare_versions(current, latest) < 0 ? 1 : 0;
}
