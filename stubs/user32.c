/* Stand-in for Windows' user32.dll, with only the calls that Program.cs makes.
   A top-level window is a text file in the working folder, named after its class,
   one child window a line: its class, a tab, its text.
   Build: gcc -shared -fPIC -o stubs/user32.dll.so stubs/user32.c */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define WM_SETTEXT 0x000C
#define WM_GETTEXT 0x000D
#define WM_CLOSE 0x0010
#define BM_CLICK 0x00F5
#define MAX_JANELAS 16
#define MAX_FILHOS 32

typedef int (*EnumChildProc)(intptr_t hWnd, intptr_t lParam);
typedef struct { char classe[64]; char texto[256]; } Filho;

/* A window's handle is its place in this table, shifted; a child's adds its line's number. */
static char janelas[MAX_JANELAS][64];
static pthread_mutex_t trava = PTHREAD_MUTEX_INITIALIZER;

static const char *arquivo(intptr_t hWnd)
{
    intptr_t i = (hWnd >> 16) - 1;
    return i >= 0 && i < MAX_JANELAS ? janelas[i] : "";
}

static int ler(const char *nome, Filho *filhos)
{
    FILE *f = fopen(nome, "r");
    if (!f) return 0;
    char linha[400];
    int n = 0;
    while (n < MAX_FILHOS && fgets(linha, sizeof linha, f)) {
        linha[strcspn(linha, "\r\n")] = 0;
        char *tab = strchr(linha, '\t');
        if (tab) *tab++ = 0;
        snprintf(filhos[n].classe, sizeof filhos[n].classe, "%s", linha);
        snprintf(filhos[n].texto, sizeof filhos[n].texto, "%s", tab ? tab : "");
        n++;
    }
    fclose(f);
    return n;
}

static void gravar(const char *nome, Filho *filhos, int n)
{
    char novo[80];
    snprintf(novo, sizeof novo, "%s.novo", nome);
    FILE *f = fopen(novo, "w");
    if (!f) return;
    for (int i = 0; i < n; i++) fprintf(f, "%s\t%s\n", filhos[i].classe, filhos[i].texto);
    fclose(f);
    rename(novo, nome);
}

static const char *primeiro(Filho *filhos, int n, const char *classe)
{
    for (int i = 0; i < n; i++)
        if (strcmp(filhos[i].classe, classe) == 0) return filhos[i].texto;
    return "";
}

static int copiar(const char *texto, char *destino, int max)
{
    if (max <= 0) return 0;
    snprintf(destino, max, "%s", texto);
    return (int)strlen(destino);
}

intptr_t FindWindow(const char *lpClassName, const char *lpWindowName)
{
    (void)lpWindowName;
    if (!lpClassName || access(lpClassName, F_OK) != 0) return 0;
    pthread_mutex_lock(&trava);
    int i = 0;
    while (i < MAX_JANELAS && janelas[i][0] && strcmp(janelas[i], lpClassName) != 0) i++;
    if (i < MAX_JANELAS && !janelas[i][0]) snprintf(janelas[i], sizeof janelas[i], "%s", lpClassName);
    pthread_mutex_unlock(&trava);
    return i < MAX_JANELAS ? (intptr_t)(i + 1) << 16 : 0;
}

int EnumChildWindows(intptr_t hWnd, EnumChildProc lpEnumFunc, intptr_t lParam)
{
    Filho filhos[MAX_FILHOS];
    int n = ler(arquivo(hWnd), filhos);
    for (int i = 0; i < n; i++)
        if (!lpEnumFunc(hWnd + i + 1, lParam)) break;
    return n > 0;
}

int GetClassName(intptr_t hWnd, char *lpClassName, int nMaxCount)
{
    Filho filhos[MAX_FILHOS];
    int i = (int)(hWnd & 0xFFFF) - 1;
    if (i < 0 || i >= ler(arquivo(hWnd), filhos)) return 0;
    return copiar(filhos[i].classe, lpClassName, nMaxCount);
}

intptr_t SendMessage(intptr_t hWnd, unsigned int Msg, int wParam, intptr_t lParam)
{
    const char *nome = arquivo(hWnd);
    int i = (int)(hWnd & 0xFFFF) - 1;
    if (i < 0) {
        if (Msg == WM_CLOSE) unlink(nome);
        return 0;
    }
    Filho filhos[MAX_FILHOS];
    intptr_t resultado = 0;
    pthread_mutex_lock(&trava);
    int n = ler(nome, filhos);
    if (i < n) {
        if (Msg == WM_GETTEXT) {
            resultado = copiar(filhos[i].texto, (char *)lParam, wParam);
        } else if (Msg == WM_SETTEXT) {
            snprintf(filhos[i].texto, sizeof filhos[i].texto, "%s", (const char *)lParam);
            gravar(nome, filhos, n);
            resultado = 1;
        } else if (Msg == BM_CLICK && strcmp(filhos[i].classe, "TButton") == 0) {
            /* the emulator's button sends the weight out of the serial port: here, a file of the port's name */
            FILE *porta = fopen(primeiro(filhos, n, "TComboBox"), "a");
            if (porta) {
                fprintf(porta, "%s\n", primeiro(filhos, n, "TEdit"));
                fclose(porta);
            }
        }
    }
    pthread_mutex_unlock(&trava);
    return resultado;
}

int SetForegroundWindow(intptr_t hWnd)
{
    return access(arquivo(hWnd), F_OK) == 0;
}

int ShowWindow(intptr_t hWnd, int nCmdShow)
{
    (void)nCmdShow;
    return SetForegroundWindow(hWnd);
}
