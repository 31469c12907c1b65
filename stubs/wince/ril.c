/*
 * Stand-in for the Windows Mobile Radio Interface Layer ril.dll (only the entry points the app
 * imports). Like the real one, each query returns a command id and delivers its answer through
 * the result callback given to RIL_Initialize; here the callback runs before the query returns.
 * The answers come from MELVOLIO_CELL ("MCC:MNC:LAC:CellID", decimal, default
 * "234:15:4021:28771"; an empty field is not reported and "none" means no cell at all),
 * MELVOLIO_OPERATOR (numeric operator name, default MCC followed by MNC) and
 * MELVOLIO_OPERATOR_NAME (default "Example Mobile").
 */
#include <stdlib.h>
#include <string.h>

#define RIL_RESULT_OK 1
#define RIL_RESULT_ERROR 2

#define RIL_PARAM_CTI_MOBILECOUNTRYCODE 0x1
#define RIL_PARAM_CTI_MOBILENETWORKCODE 0x2
#define RIL_PARAM_CTI_LOCATIONAREACODE 0x4
#define RIL_PARAM_CTI_CELLID 0x8

#define RIL_PARAM_ON_LONGNAME 0x1
#define RIL_PARAM_ON_SHORTNAME 0x2
#define RIL_PARAM_ON_NUMNAME 0x4

#define CELL_FIELDS 4
#define FIELD_LENGTH 16

typedef void (*RILRESULTCALLBACK)(unsigned dwCode, int hrCmdID, const void *lpData, unsigned cbData, unsigned dwParam);
typedef void (*RILNOTIFYCALLBACK)(unsigned dwCode, const void *lpData, unsigned cbData, unsigned dwParam);

typedef struct {
    unsigned cbSize;
    unsigned dwParams;
    unsigned dwMobileCountryCode;
    unsigned dwMobileNetworkCode;
    unsigned dwLocationAreaCode;
    unsigned dwCellID;
    unsigned dwBaseStationID;
    unsigned dwBroadcastControlChannel;
    unsigned dwRxLevel;
    unsigned dwRxLevelFull;
    unsigned dwRxLevelSub;
    unsigned dwRxQuality;
    unsigned dwRxQualityFull;
    unsigned dwRxQualitySub;
    unsigned dwIdleTimeSlot;
    unsigned dwTimingAdvance;
    unsigned dwGPRSCellID;
    unsigned dwGPRSBaseStationID;
    unsigned dwNumBCCH;
    unsigned char rgbBCCH[48];
    unsigned char rgbNMR[16];
} RILCELLTOWERINFO;

typedef struct {
    unsigned cbSize;
    unsigned dwParams;
    char szLongName[33];
    char szShortName[17];
    char szNumName[17];
    char szCountryCode[3];
} RILOPERATORNAMES;

typedef struct {
    RILRESULTCALLBACK result;
    RILNOTIFYCALLBACK notify;
    unsigned param;
} ril_instance;

static int last_command_id;

/*
 * Splits MELVOLIO_CELL into its four text fields; a missing or empty field is "". Returns 0 for
 * "none".
 */
static int read_cell(char fields[CELL_FIELDS][FIELD_LENGTH])
{
    const char *text = getenv("MELVOLIO_CELL");
    int i;

    if (text == NULL)
        text = "234:15:4021:28771";
    if (strcmp(text, "none") == 0)
        return 0;
    for (i = 0; i < CELL_FIELDS; i++) {
        size_t len = strcspn(text, ":");

        if (len >= FIELD_LENGTH)
            len = FIELD_LENGTH - 1;
        memcpy(fields[i], text, len);
        fields[i][len] = '\0';
        text += strcspn(text, ":");
        if (*text == ':')
            text++;
    }
    return 1;
}

/* Copies value into a field of size bytes, cutting it short if needed. */
static void copy_name(char *field, size_t size, const char *value)
{
    size_t len = strlen(value);

    if (len >= size)
        len = size - 1;
    memcpy(field, value, len);
    field[len] = '\0';
}

int RIL_Initialize(unsigned index, RILRESULTCALLBACK res, RILNOTIFYCALLBACK notify, unsigned classes, unsigned param, void **hRil)
{
    ril_instance *ril = malloc(sizeof *ril);

    (void)index;
    (void)classes;
    ril->result = res;
    ril->notify = notify;
    ril->param = param;
    *hRil = ril;
    return 0;
}

int RIL_Deinitialize(void *hRil)
{
    free(hRil);
    return 0;
}

/* Answers with the fields of MELVOLIO_CELL that are present, or an error for "none". */
int RIL_GetCellTowerInfo(void *hRil)
{
    ril_instance *ril = hRil;
    int id = ++last_command_id;
    char fields[CELL_FIELDS][FIELD_LENGTH];
    static const unsigned flags[CELL_FIELDS] = {
        RIL_PARAM_CTI_MOBILECOUNTRYCODE, RIL_PARAM_CTI_MOBILENETWORKCODE,
        RIL_PARAM_CTI_LOCATIONAREACODE, RIL_PARAM_CTI_CELLID
    };
    RILCELLTOWERINFO info;
    unsigned *values[CELL_FIELDS];
    int i;

    if (!read_cell(fields)) {
        ril->result(RIL_RESULT_ERROR, id, NULL, 0, ril->param);
        return id;
    }
    memset(&info, 0, sizeof info);
    info.cbSize = sizeof info;
    values[0] = &info.dwMobileCountryCode;
    values[1] = &info.dwMobileNetworkCode;
    values[2] = &info.dwLocationAreaCode;
    values[3] = &info.dwCellID;
    for (i = 0; i < CELL_FIELDS; i++) {
        if (fields[i][0] != '\0') {
            *values[i] = (unsigned)strtoul(fields[i], NULL, 10);
            info.dwParams |= flags[i];
        }
    }
    ril->result(RIL_RESULT_OK, id, &info, sizeof info, ril->param);
    return id;
}

/*
 * Answers with every name that is known, whatever format was asked for; an error when there is
 * none.
 */
int RIL_GetCurrentOperator(void *hRil, unsigned format)
{
    ril_instance *ril = hRil;
    int id = ++last_command_id;
    const char *name = getenv("MELVOLIO_OPERATOR_NAME");
    const char *number = getenv("MELVOLIO_OPERATOR");
    char fields[CELL_FIELDS][FIELD_LENGTH];
    char defaultNumber[2 * FIELD_LENGTH];
    RILOPERATORNAMES names;

    (void)format;
    if (name == NULL)
        name = "Example Mobile";
    if (number == NULL) {
        defaultNumber[0] = '\0';
        if (read_cell(fields) && fields[0][0] != '\0' && fields[1][0] != '\0') {
            strcpy(defaultNumber, fields[0]);
            strcat(defaultNumber, fields[1]);
        }
        number = defaultNumber;
    }
    memset(&names, 0, sizeof names);
    names.cbSize = sizeof names;
    if (name[0] != '\0') {
        copy_name(names.szLongName, sizeof names.szLongName, name);
        copy_name(names.szShortName, sizeof names.szShortName, name);
        names.dwParams |= RIL_PARAM_ON_LONGNAME | RIL_PARAM_ON_SHORTNAME;
    }
    if (number[0] != '\0') {
        copy_name(names.szNumName, sizeof names.szNumName, number);
        names.dwParams |= RIL_PARAM_ON_NUMNAME;
    }
    if (names.dwParams == 0) {
        ril->result(RIL_RESULT_ERROR, id, NULL, 0, ril->param);
        return id;
    }
    ril->result(RIL_RESULT_OK, id, &names, sizeof names, ril->param);
    return id;
}
