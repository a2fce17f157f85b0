/*
 * Stand-in for the native TLS library "jnetssl" that App/Ssl/Interop/OpenSslNative.cs loads
 * (jnetssl.so on Linux). That library cannot be had, so this small replacement, written from
 * OpenSslNative's calls, exports just the names OpenSslNative binds and hands each one on to
 * OpenSSL 3: the function of the same name in libssl.so.3 (libcrypto.so.3 is searched through
 * it). Where OpenSSL 3 keeps only a macro or has dropped the function, the export does that
 * purpose with what OpenSSL 3 offers, or fails as a missing method would.
 *
 * Build (gcc and Debian's libssl-dev): make -C stubs
 */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <dlfcn.h>
#include <stddef.h>
#include <openssl/bio.h>
#include <openssl/crypto.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/rsa.h>
#include <openssl/ssl.h>

/* The function of that name in OpenSSL 3, looked up in libssl.so.3 and its dependencies. */
static void *openssl_function(const char *name)
{
    static void *library;
    if (library == NULL)
        library = dlopen("libssl.so.3", RTLD_NOW | RTLD_LOCAL);
    return library == NULL ? NULL : dlsym(library, name);
}

#define HAND_ON(type, name, params, args)                                   \
    type name params                                                        \
    {                                                                       \
        static type (*function) params;                                     \
        if (function == NULL)                                               \
            function = (type (*) params)openssl_function(#name);            \
        return function args;                                               \
    }

#define HAND_ON_VOID(name, params, args)                                    \
    void name params                                                        \
    {                                                                       \
        static void (*function) params;                                     \
        if (function == NULL)                                               \
            function = (void (*) params)openssl_function(#name);            \
        function args;                                                      \
    }

/* Library set-up, error strings and the lock count: macros in OpenSSL 3. */
#undef SSL_library_init
#undef SSL_load_error_strings
#undef OpenSSL_add_all_algorithms
#undef OpenSSL_add_ssl_algorithms
#undef CRYPTO_num_locks
#undef BIO_set_mem_eof_return

int SSL_library_init(void)
{
    return OPENSSL_init_ssl(0, NULL);
}

void SSL_load_error_strings(void)
{
    OPENSSL_init_ssl(OPENSSL_INIT_LOAD_SSL_STRINGS | OPENSSL_INIT_LOAD_CRYPTO_STRINGS, NULL);
}

void OpenSSL_add_all_algorithms(void)
{
    OPENSSL_init_crypto(OPENSSL_INIT_ADD_ALL_CIPHERS | OPENSSL_INIT_ADD_ALL_DIGESTS, NULL);
}

void OpenSSL_add_ssl_algorithms(void)
{
    OPENSSL_init_ssl(0, NULL);
}

/* OpenSSL 3 locks internally; its own macro for the count is 1. */
int CRYPTO_num_locks(void)
{
    return 1;
}

/* SSLv3 is gone from OpenSSL 3: no method, as when the method is missing. */
const SSL_METHOD *SSLv3_method(void)
{
    return NULL;
}

long BIO_set_mem_eof_return(BIO *bio, int value)
{
    return BIO_ctrl(bio, BIO_C_SET_BUF_MEM_EOF_RETURN, value, NULL);
}

HAND_ON_VOID(ERR_clear_error, (void), ())
HAND_ON(unsigned long, ERR_get_error, (void), ())
HAND_ON_VOID(ERR_error_string_n, (unsigned long error, char *buffer, size_t length), (error, buffer, length))
HAND_ON(RSA *, RSA_generate_key, (int bits, unsigned long exponent, void (*callback)(int, int, void *), void *argument),
        (bits, exponent, callback, argument))

HAND_ON(const SSL_METHOD *, TLSv1_method, (void), ())
HAND_ON(const SSL_METHOD *, TLSv1_1_method, (void), ())
HAND_ON(const SSL_METHOD *, TLSv1_2_method, (void), ())
HAND_ON(const SSL_METHOD *, TLS_method, (void), ())

HAND_ON(SSL_CTX *, SSL_CTX_new, (const SSL_METHOD *method), (method))
HAND_ON_VOID(SSL_CTX_free, (SSL_CTX *context), (context))
HAND_ON(int, SSL_CTX_set_cipher_list, (SSL_CTX *context, const char *ciphers), (context, ciphers))
HAND_ON(int, SSL_CTX_load_verify_locations, (SSL_CTX *context, const char *file, const char *path), (context, file, path))
HAND_ON_VOID(SSL_CTX_set_verify_depth, (SSL_CTX *context, int depth), (context, depth))
HAND_ON(int, SSL_CTX_set_session_id_context, (SSL_CTX *context, const unsigned char *id, unsigned int length),
        (context, id, length))
HAND_ON(int, SSL_CTX_use_certificate_file, (SSL_CTX *context, const char *file, int type), (context, file, type))
HAND_ON(int, SSL_CTX_use_PrivateKey_file, (SSL_CTX *context, const char *file, int type), (context, file, type))
HAND_ON(int, SSL_CTX_check_private_key, (const SSL_CTX *context), (context))
HAND_ON(long, SSL_CTX_callback_ctrl, (SSL_CTX *context, int command, void (*callback)(void)), (context, command, callback))

HAND_ON(SSL *, SSL_new, (SSL_CTX *context), (context))
HAND_ON_VOID(SSL_free, (SSL *ssl), (ssl))
HAND_ON(int, SSL_shutdown, (SSL *ssl), (ssl))
HAND_ON(SSL_CTX *, SSL_get_SSL_CTX, (const SSL *ssl), (ssl))
HAND_ON(SSL_CTX *, SSL_set_SSL_CTX, (SSL *ssl, SSL_CTX *context), (ssl, context))
HAND_ON(const char *, SSL_get_servername, (const SSL *ssl, const int type), (ssl, type))
HAND_ON_VOID(SSL_set_accept_state, (SSL *ssl), (ssl))
HAND_ON_VOID(SSL_set_bio, (SSL *ssl, BIO *read, BIO *write), (ssl, read, write))
HAND_ON(int, SSL_do_handshake, (SSL *ssl), (ssl))
HAND_ON(int, SSL_read, (SSL *ssl, void *buffer, int count), (ssl, buffer, count))
HAND_ON(int, SSL_write, (SSL *ssl, const void *buffer, int count), (ssl, buffer, count))
HAND_ON(int, SSL_get_error, (const SSL *ssl, int result), (ssl, result))

HAND_ON(const BIO_METHOD *, BIO_s_mem, (void), ())
HAND_ON(BIO *, BIO_new, (const BIO_METHOD *method), (method))
HAND_ON(size_t, BIO_ctrl_pending, (BIO *bio), (bio))
HAND_ON(int, BIO_read, (BIO *bio, void *buffer, int count), (bio, buffer, count))
HAND_ON(int, BIO_write, (BIO *bio, const void *buffer, int count), (bio, buffer, count))
