/*
 * Substituto do spooler de impressão do Windows (winspool.Drv) para rodar no Linux.
 *
 * Exporta só as funções que EscPos.cs (001) e RawPrinterHelper.cs (003) importam. Cada trabalho
 * RAW é acrescentado, byte a byte, ao arquivo com o nome da impressora dentro da pasta indicada
 * pela variável de ambiente WINSPOOL_PASTA. Sem essa variável (ou com nome vazio) a impressora
 * não abre, como uma impressora inexistente no Windows.
 *
 * Compilado pelo build (stubs/winspool/winspool.csproj) com o gcc da máquina.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;

BOOL OpenPrinterA(const char *nome, void **handle, void *padrao)
{
    (void)padrao;
    *handle = NULL;
    const char *pasta = getenv("WINSPOOL_PASTA");
    if (nome == NULL || *nome == '\0' || pasta == NULL || *pasta == '\0')
        return 0;

    /* Nome de impressora do Windows pode ter barras (\\servidor\fila): viram '_' no arquivo. */
    size_t tam = strlen(pasta) + strlen(nome) + 2;
    char *caminho = malloc(tam);
    if (caminho == NULL)
        return 0;
    snprintf(caminho, tam, "%s/%s", pasta, nome);
    for (char *c = caminho + strlen(pasta) + 1; *c; c++)
        if (*c == '/' || *c == '\\')
            *c = '_';

    FILE *arquivo = fopen(caminho, "ab");
    free(caminho);
    if (arquivo == NULL)
        return 0;
    *handle = arquivo;
    return 1;
}

BOOL ClosePrinter(void *handle)
{
    return handle != NULL && fclose((FILE *)handle) == 0;
}

BOOL StartDocPrinterA(void *handle, int nivel, void *docInfo)
{
    (void)nivel;
    (void)docInfo;
    return handle != NULL;
}

BOOL EndDocPrinter(void *handle)
{
    return handle != NULL && fflush((FILE *)handle) == 0;
}

BOOL StartPagePrinter(void *handle)
{
    return handle != NULL;
}

BOOL EndPagePrinter(void *handle)
{
    return handle != NULL;
}

BOOL WritePrinter(void *handle, const void *dados, int quantidade, int *escritos)
{
    *escritos = 0;
    if (handle == NULL || quantidade < 0)
        return 0;
    *escritos = (int)fwrite(dados, 1, (size_t)quantidade, (FILE *)handle);
    return *escritos == quantidade;
}
