/* Stand-in for the vendor's speech engine msc.dll, a Windows DLL that signs in to the vendor's
 * cloud and can't be had here. It has only the six calls that src/iFlyDotNet.cs makes, and hands
 * the recognition on to pocketsphinx: 16 kHz 16-bit mono PCM in, English words out. As a sign-in
 * stand-in it takes any non-empty appid. Built by src/iFlyDotNet.csproj into libmsc.so. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pocketsphinx.h>

/* the numbers of the C# enums ErrorCode, AudioStatus and RecogStatus */
enum { MSP_SUCCESS = 0, MSP_ERROR_INVALID_PARA = 10106, MSP_ERROR_INVALID_HANDLE = 10108, MSP_ERROR_NOT_INIT = 10111 };
enum { ISR_AUDIO_SAMPLE_LAST = 4 };
enum { ISR_REC_STATUS_SUCCESS = 0, ISR_REC_STATUS_SPEECH_COMPLETE = 5 };

typedef struct result { struct result *next; char *text; } result;
typedef struct session {
    struct session *next;
    char id[32];
    int last;              /* the LAST audio has been written */
    result *head, *tail;   /* texts not yet fetched */
    char *given;           /* the text QISRGetResult returned last; freed on the next call */
} session;

static ps_decoder_t *ps;
static int in_utt, in_speech;  /* the decoder's utterance is open; speech was heard in it */
static session *sessions;
static int session_count;

static session **find(const char *id)
{
    session **p = &sessions;
    while (*p && (!id || strcmp((*p)->id, id))) p = &(*p)->next;
    return p;
}

static void free_session(session *s)
{
    while (s->head) { result *r = s->head; s->head = r->next; free(r->text); free(r); }
    free(s->given);
    free(s);
}

/* ends the decoder's utterance and queues its words, if any, for the session */
static void finish_utt(session *s)
{
    const char *hyp;
    ps_end_utt(ps);
    in_utt = in_speech = 0;
    hyp = ps_get_hyp(ps, NULL);
    if (hyp && *hyp) {
        result *r = malloc(sizeof *r);
        r->next = NULL;
        r->text = strdup(hyp);
        if (s->tail) s->tail->next = r; else s->head = r;
        s->tail = r;
    }
}

int QISRInit(const char *configs)
{
    const char *appid = configs ? strstr(configs, "appid=") : NULL;
    if (!appid || appid[6] == '\0' || appid[6] == ',') return MSP_ERROR_INVALID_PARA;
    if (!ps) {
        cmd_ln_t *config = cmd_ln_init(NULL, ps_args(), TRUE,
            "-hmm", MODELDIR "/en-us/en-us", "-lm", MODELDIR "/en-us/en-us.lm.bin",
            "-dict", MODELDIR "/en-us/cmudict-en-us.dict", "-logfn", "/dev/null", NULL);
        if (!config) return MSP_ERROR_NOT_INIT;
        ps = ps_init(config);
        cmd_ln_free_r(config);
        if (!ps) return MSP_ERROR_NOT_INIT;
    }
    return MSP_SUCCESS;
}

const char *QISRSessionBegin(const char *grammarList, const char *params, int *errorCode)
{
    session *s;
    if (!ps) { *errorCode = MSP_ERROR_NOT_INIT; return NULL; }
    s = calloc(1, sizeof *s);
    snprintf(s->id, sizeof s->id, "sid-%d", ++session_count);
    s->next = sessions;
    sessions = s;
    *errorCode = MSP_SUCCESS;
    return s->id;
}

int QISRAudioWrite(const char *sessionID, const void *waveData, unsigned int waveLen,
                   int audioStatus, int *epStatus, int *recogStatus)
{
    session *s = *find(sessionID);
    if (!s) return MSP_ERROR_INVALID_HANDLE;
    if (!in_utt) { ps_start_utt(ps); in_utt = 1; }
    if (waveData && waveLen >= 2) ps_process_raw(ps, waveData, waveLen / 2, FALSE, FALSE);
    if (ps_get_in_speech(ps)) in_speech = 1;
    else if (in_speech) finish_utt(s);  /* speech, then silence: the utterance has ended */
    if (audioStatus == ISR_AUDIO_SAMPLE_LAST) {
        if (in_utt) finish_utt(s);
        s->last = 1;
    }
    if (s->head) *recogStatus = ISR_REC_STATUS_SUCCESS;
    return MSP_SUCCESS;
}

/* results are queued by the writes alone, so there is nothing to wait for */
const char *QISRGetResult(const char *sessionID, int *rsltStatus, int waitTime, int *errorCode)
{
    session *s = *find(sessionID);
    result *r;
    if (!s) { *errorCode = MSP_ERROR_INVALID_HANDLE; return NULL; }
    *errorCode = MSP_SUCCESS;
    free(s->given);
    s->given = NULL;
    if ((r = s->head)) {
        s->head = r->next;
        if (!s->head) s->tail = NULL;
        s->given = r->text;
        free(r);
    }
    if (s->last && !s->head) *rsltStatus = ISR_REC_STATUS_SPEECH_COMPLETE;
    return s->given;
}

int QISRSessionEnd(const char *sessionID, const char *hints)
{
    session **p = find(sessionID), *s = *p;
    if (!s) return MSP_ERROR_INVALID_HANDLE;
    *p = s->next;
    free_session(s);
    if (in_utt) { ps_end_utt(ps); in_utt = in_speech = 0; }
    return MSP_SUCCESS;
}

int QISRFini(void)
{
    while (sessions) { session *s = sessions; sessions = s->next; free_session(s); }
    if (!ps) return MSP_ERROR_NOT_INIT;
    ps_free(ps);
    ps = NULL;
    in_utt = in_speech = 0;
    return MSP_SUCCESS;
}
