/*
 * Stand-in for the key drivers NETCA_CRYPTO.dll, Netca_SignSeal.dll and WeltanoYSTCloudKey.dll
 * (USB keys and cloud keys), which this machine lacks. One library is built under the three
 * names, so that they load as one object and share its state. It does the real work with
 * OpenSSL on a device store: the folder named by DEVICE_STORE (no variable or no folder: no
 * devices), laid out as
 *
 *   mounted                     present while the cloud keys are mounted
 *   <device>/                   one folder a device, taken in name order, holding:
 *     type                      the device type number, as text
 *     cloud                     present on a cloud key, which is seen only while `mounted` is there
 *     *.pem                     one file a key pair, its certificate then its private key, in name order
 *     seals/<id>-<type>-<name>  one file a seal, its bytes the seal's data
 *                               (type 1 a NETCA picture seal, type 2 an SES seal)
 *     staff/<file>              the staff seals that the cloud hands out for the certificates on this key
 *
 * Success is 1 and failure -1 throughout, as the callers' constants say.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <openssl/pem.h>
#include <openssl/rsa.h>
#include <openssl/x509.h>

#define SUCCESS 1
#define FAIL (-1)
#define ALGO_SM2 25
#define ALGO_SHA1_RSA 4

typedef struct { char path[4096]; int type; int cloud; } Device;
typedef struct { int count; Device *items; } DeviceSet;
typedef struct { X509 *cert; EVP_PKEY *key; } Keypair;
typedef struct { int id; int type; char name[256]; char path[4096]; } Seal;
typedef struct { int count; Seal *items; } SealSet;
typedef struct { int count; char (*paths)[4096]; } StreamSet;

static int sealType; /* set through WeltanoYSTSetUseSealType; 0 lists every seal */
static int errorCode;
static char errorMessage[256];

static int fail(const char *message)
{
    errorCode = FAIL;
    snprintf(errorMessage, sizeof errorMessage, "%s", message);
    return FAIL;
}

static const char *join(char *buffer, const char *dir, const char *name)
{
    snprintf(buffer, 4096, "%s/%s", dir, name);
    return buffer;
}

static int exists(const char *dir, const char *name)
{
    char path[4096];
    return access(join(path, dir, name), F_OK) == 0;
}

static int visible(const struct dirent *entry)
{
    return entry->d_name[0] != '.';
}

static int pem(const struct dirent *entry)
{
    size_t length = strlen(entry->d_name);
    return length > 4 && strcmp(entry->d_name + length - 4, ".pem") == 0;
}

/* The entries of dir that filter takes, in name order; none when dir is missing. */
static int list(const char *dir, int (*filter)(const struct dirent *), struct dirent ***names)
{
    int count = scandir(dir, names, filter, alphasort);
    if (count < 0)
    {
        *names = NULL;
        return 0;
    }
    return count;
}

static void freeList(struct dirent **names, int count)
{
    for (int i = 0; i < count; i++)
    {
        free(names[i]);
    }
    free(names);
}

static unsigned char *readFile(const char *path, int *length)
{
    FILE *file = fopen(path, "rb");
    if (file == NULL)
    {
        return NULL;
    }
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    rewind(file);
    unsigned char *data = malloc(size > 0 ? size : 1);
    if (data != NULL && fread(data, 1, size, file) != (size_t)size)
    {
        free(data);
        data = NULL;
    }
    fclose(file);
    *length = (int)size;
    return data;
}

/* The devices in the store; unmounted cloud keys too when all is set. */
static DeviceSet *devices(int all)
{
    const char *store = getenv("DEVICE_STORE");
    struct dirent **names;
    int count = list(store ? store : "", visible, &names);
    int mounted = store && exists(store, "mounted");
    DeviceSet *set = calloc(1, sizeof *set);
    set->items = calloc(count + 1, sizeof(Device));
    for (int i = 0; i < count; i++)
    {
        Device *device = &set->items[set->count];
        char path[4096];
        int length;
        join(device->path, store, names[i]->d_name);
        char *type = (char *)readFile(join(path, device->path, "type"), &length);
        if (type == NULL)
        {
            continue;
        }
        device->type = atoi(type);
        device->cloud = exists(device->path, "cloud");
        free(type);
        if (all || !device->cloud || mounted)
        {
            set->count++;
        }
    }
    freeList(names, count);
    return set;
}

/* NETCA_CRYPTO.dll */

int NetcaPKICryptoFreeDevices(void *handle)
{
    DeviceSet *set = handle;
    free(set->items);
    free(set);
    return SUCCESS;
}

/* The devices seen now; NULL when there are none. */
void *NetcaPKICryptoGetAllDevices(int type, int flag)
{
    DeviceSet *set = devices(0);
    if (set->count == 0)
    {
        NetcaPKICryptoFreeDevices(set);
        return NULL;
    }
    return set;
}

int NetcaPKICryptoGetDeviceCount(void *handle)
{
    return ((DeviceSet *)handle)->count;
}

void *NetcaPKICryptoGetDevice(void *handle, int index)
{
    DeviceSet *set = handle;
    if (index < 0 || index >= set->count)
    {
        return NULL;
    }
    Device *device = malloc(sizeof *device);
    *device = set->items[index];
    return device;
}

int NetcaPKICryptoFreeDevice(void *device)
{
    free(device);
    return SUCCESS;
}

int NetcaPKICryptoGetKeypairCount(void *handle)
{
    struct dirent **names;
    int count = list(((Device *)handle)->path, pem, &names);
    freeList(names, count);
    return count;
}

int NetcaPKICryptoFreeKeypair(void *handle)
{
    Keypair *keypair = handle;
    X509_free(keypair->cert);
    EVP_PKEY_free(keypair->key);
    free(keypair);
    return SUCCESS;
}

void *NetcaPKICryptoGetKeypair(void *handle, int index)
{
    Device *device = handle;
    struct dirent **names;
    int count = list(device->path, pem, &names);
    Keypair *keypair = NULL;
    char path[4096];
    BIO *file;
    if (index >= 0 && index < count && (file = BIO_new_file(join(path, device->path, names[index]->d_name), "r")) != NULL)
    {
        keypair = calloc(1, sizeof *keypair);
        keypair->cert = PEM_read_bio_X509(file, NULL, NULL, NULL);
        keypair->key = PEM_read_bio_PrivateKey(file, NULL, NULL, NULL);
        BIO_free(file);
        if (keypair->cert == NULL || keypair->key == NULL)
        {
            NetcaPKICryptoFreeKeypair(keypair);
            keypair = NULL;
        }
    }
    freeList(names, count);
    return keypair;
}

/* Index 0 is the key pair's certificate; it has no other. */
int NetcaPKICryptoGetCertificate(void *handle, int index, void **cert)
{
    Keypair *keypair = handle;
    if (index != 0 || !X509_up_ref(keypair->cert))
    {
        return FAIL;
    }
    *cert = keypair->cert;
    return SUCCESS;
}

int NetcaPKICertEqual(void *cert1, void *cert2)
{
    return X509_cmp(cert1, cert2) == 0;
}

/* DER, or PEM text without a terminator; NULL for anything else. */
void *NetcaPKICertNewCert(const unsigned char *data, int length)
{
    const unsigned char *next = data;
    X509 *cert = d2i_X509(NULL, &next, length);
    if (cert == NULL)
    {
        BIO *text = BIO_new_mem_buf(data, length);
        cert = PEM_read_bio_X509(text, NULL, NULL, NULL);
        BIO_free(text);
    }
    return cert;
}

int NetcaPKICertFreeCert(void *cert)
{
    X509_free(cert);
    return SUCCESS;
}

/* The key pair on a seen device (a cloud key, when cloudOnly) whose certificate is cert. */
static Keypair *findKeypair(X509 *cert, int cloudOnly, Device *where)
{
    DeviceSet *set = devices(0);
    Keypair *found = NULL;
    for (int i = 0; i < set->count && found == NULL; i++)
    {
        Device *device = &set->items[i];
        int count = cloudOnly && !device->cloud ? 0 : NetcaPKICryptoGetKeypairCount(device);
        for (int j = 0; j < count && found == NULL; j++)
        {
            Keypair *keypair = NetcaPKICryptoGetKeypair(device, j);
            if (keypair != NULL && X509_cmp(keypair->cert, cert) == 0)
            {
                found = keypair;
                *where = *device;
            }
            else if (keypair != NULL)
            {
                NetcaPKICryptoFreeKeypair(keypair);
            }
        }
    }
    NetcaPKICryptoFreeDevices(set);
    return found;
}

void *NetcaPKICertGetCertKeyPair(void *cert, int flag, int purpose, const unsigned char *password)
{
    Device device;
    return findKeypair(cert, 0, &device);
}

void NetcaPKICryptoFreeMemory(void *memory)
{
    free(memory);
}

/* Algorithm 25 signs the digest with SM2; 4 with RSA PKCS#1 v1.5 over a SHA-1 DigestInfo. */
int NetcaPKICryptoSignHash(void *handle, int algo, const unsigned char *param, const unsigned char *hash, int hashLength, unsigned char **sign, int *signLength)
{
    Keypair *keypair = handle;
    EVP_PKEY_CTX *context = EVP_PKEY_CTX_new(keypair->key, NULL);
    size_t length = 0;
    int done = 0;
    *sign = NULL;
    if (algo == ALGO_SM2)
    {
        done = EVP_PKEY_is_a(keypair->key, "SM2") && hashLength == 32 && EVP_PKEY_sign_init(context) > 0;
    }
    else if (algo == ALGO_SHA1_RSA)
    {
        done = EVP_PKEY_is_a(keypair->key, "RSA") && EVP_PKEY_sign_init(context) > 0
            && EVP_PKEY_CTX_set_rsa_padding(context, RSA_PKCS1_PADDING) > 0
            && EVP_PKEY_CTX_set_signature_md(context, EVP_sha1()) > 0;
    }
    done = done && EVP_PKEY_sign(context, NULL, &length, hash, hashLength) > 0
        && (*sign = malloc(length)) != NULL
        && EVP_PKEY_sign(context, *sign, &length, hash, hashLength) > 0;
    EVP_PKEY_CTX_free(context);
    if (!done)
    {
        free(*sign);
        *sign = NULL;
        return FAIL;
    }
    *signLength = (int)length;
    return SUCCESS;
}

/* Netca_SignSeal.dll */

/* The device's seals of the type last set through WeltanoYSTSetUseSealType. */
void *NetcaSealCreateHandle(void *handle)
{
    char dir[4096];
    struct dirent **names;
    int count = list(join(dir, ((Device *)handle)->path, "seals"), visible, &names);
    SealSet *set = calloc(1, sizeof *set);
    set->items = calloc(count + 1, sizeof(Seal));
    for (int i = 0; i < count; i++)
    {
        Seal *seal = &set->items[set->count];
        if (sscanf(names[i]->d_name, "%d-%d-%255s", &seal->id, &seal->type, seal->name) == 3
            && (sealType == 0 || seal->type == sealType))
        {
            join(seal->path, dir, names[i]->d_name);
            set->count++;
        }
    }
    freeList(names, count);
    return set;
}

int NetcaSealFreeHandle(void *handle)
{
    SealSet *set = handle;
    free(set->items);
    free(set);
    return SUCCESS;
}

int NetcaSealGetCount(void *handle, int *count)
{
    *count = ((SealSet *)handle)->count;
    return SUCCESS;
}

int NetcaSealGetInfor(void *handle, int index, int *id, char **name, int *nameLength)
{
    SealSet *set = handle;
    if (index < 0 || index >= set->count)
    {
        return FAIL;
    }
    *id = set->items[index].id;
    *name = strdup(set->items[index].name);
    *nameLength = (int)strlen(*name);
    return SUCCESS;
}

static Seal *findSeal(void *handle, int id)
{
    SealSet *set = handle;
    for (int i = 0; i < set->count; i++)
    {
        if (set->items[i].id == id)
        {
            return &set->items[i];
        }
    }
    return NULL;
}

int NetcaSealGetType(void *handle, int id)
{
    Seal *seal = findSeal(handle, id);
    return seal != NULL ? seal->type : FAIL;
}

static int sealBytes(void *handle, int id, int type, unsigned char **data, int *length)
{
    Seal *seal = findSeal(handle, id);
    if (seal == NULL || seal->type != type || (*data = readFile(seal->path, length)) == NULL)
    {
        return FAIL;
    }
    return SUCCESS;
}

int NetcaSealGetPicture(void *handle, int id, unsigned char **picture, int *length)
{
    return sealBytes(handle, id, 1, picture, length);
}

int NetcaSealGetSealData(void *handle, int id, unsigned char **data, int *length)
{
    return sealBytes(handle, id, 2, data, length);
}

int NetcaSealFreeMemroy(void *memory)
{
    free(memory);
    return SUCCESS;
}

/* WeltanoYSTCloudKey.dll */

int WeltanoYSTCloudKeyLastErrorCode(void)
{
    return errorCode;
}

int WeltanoYSTCloudKeyLastErrorMessage(char **message, int *length)
{
    *message = strdup(errorMessage);
    *length = (int)strlen(errorMessage);
    return SUCCESS;
}

int WeltanoYSTCloudKeyFreeMemory(void *memory)
{
    free(memory);
    return SUCCESS;
}

/* Mounts every cloud key in the store; the reply says how many. */
int WeltanoYSTMountAllCloudKeyWithNoLogin(const unsigned char *config, int configLength, char **reply, int *replyLength)
{
    DeviceSet *set = devices(1);
    int clouds = 0;
    for (int i = 0; i < set->count; i++)
    {
        clouds += set->items[i].cloud;
    }
    NetcaPKICryptoFreeDevices(set);
    char path[4096];
    FILE *mounted;
    if (clouds == 0 || (mounted = fopen(join(path, getenv("DEVICE_STORE"), "mounted"), "w")) == NULL)
    {
        return fail("没有可挂载的云密钥");
    }
    fclose(mounted);
    *reply = malloc(32);
    *replyLength = snprintf(*reply, 32, "{\"count\":%d}", clouds);
    return SUCCESS;
}

int WeltanoYSTUnMountCloudKey(void)
{
    const char *store = getenv("DEVICE_STORE");
    char path[4096];
    if (store != NULL)
    {
        unlink(join(path, store, "mounted"));
    }
    return SUCCESS;
}

int WeltanoYSTSetUseSealType(int type)
{
    sealType = type;
    return SUCCESS;
}

/* A handle over the staff seals of the mounted cloud key that holds the certificate given. */
int WeltanoYSTGetStaffSeal(int type, const unsigned char *certEncode, int certLength, void **handle)
{
    X509 *cert = NetcaPKICertNewCert(certEncode, certLength);
    Device device;
    Keypair *keypair = cert != NULL ? findKeypair(cert, 1, &device) : NULL;
    X509_free(cert);
    if (keypair == NULL)
    {
        return fail("证书不在已挂载的云密钥上");
    }
    NetcaPKICryptoFreeKeypair(keypair);
    char dir[4096];
    struct dirent **names;
    int count = list(join(dir, device.path, "staff"), visible, &names);
    StreamSet *set = calloc(1, sizeof *set);
    set->paths = calloc(count + 1, sizeof *set->paths);
    for (set->count = 0; set->count < count; set->count++)
    {
        join(set->paths[set->count], dir, names[set->count]->d_name);
    }
    freeList(names, count);
    *handle = set;
    return SUCCESS;
}

int WeltanoYSTGetSealCount(void *handle)
{
    return ((StreamSet *)handle)->count;
}

/* A copy of the seal's bytes, which the caller frees with WeltanoYSTCloudKeyFreeMemory. */
int WeltanoYSTGetSealStream(void *handle, int index, unsigned char **stream, int *length)
{
    StreamSet *set = handle;
    if (index < 0 || index >= set->count || (*stream = readFile(set->paths[index], length)) == NULL)
    {
        return fail("读取印章失败");
    }
    return SUCCESS;
}
