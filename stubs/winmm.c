/*
 * Stand-in for winmm's mixer API, built as libwinmm.so: a sound mixer is a device, and these
 * machines have neither winmm nor one. It holds two mixers in memory, each with destination 0
 * and its source lines; every source but one has a mute control whose value the get and set
 * calls share. Only the functions TrayMC calls, no notifications to the window, nothing kept
 * between runs. The structs are read and written in the layout src/TrayMC.cs gives them.
 */
#include <string.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALFLAG 10
#define MIXERR_INVALLINE 1024
#define MIXERR_INVALCONTROL 1025
#define MIXER_GETLINEINFOF_DESTINATION 0
#define MIXER_GETLINEINFOF_SOURCE 1
#define MIXER_GETLINECONTROLSF_ONEBYTYPE 2
#define MIXER_QUERYMASK 0xF
#define MIXERCONTROL_CONTROLTYPE_MUTE 0x20010002
#define MIXERLINE_COMPONENTTYPE_DST_SPEAKERS 4
#define HANDLE_BASE 0x100

/* control_id 0: the source has no mute control */
struct source { const char *name; int line_id; int control_id; int muted; };
struct mixer { const char *name; int opened; int count; struct source sources[3]; };

static struct mixer mixers[] = {
	{ "Stand-in Mixer A", 0, 3, {
		{ "Wave", 0x10, 0x101, 0 }, { "CD Audio", 0x11, 0x102, 1 }, { "Microphone", 0x12, 0, 0 } } },
	{ "Stand-in Mixer B", 0, 2, {
		{ "Line In", 0x20, 0x201, 0 }, { "Auxiliary", 0x21, 0x202, 1 } } },
};
#define MIXER_COUNT (int)(sizeof mixers / sizeof mixers[0])

static int get_int(const char *p, int offset) { int v; memcpy(&v, p + offset, sizeof v); return v; }
static void put_int(char *p, int offset, int v) { memcpy(p + offset, &v, sizeof v); }
static char *get_ptr(const char *p, int offset) { char *v; memcpy(&v, p + offset, sizeof v); return v; }

/* A mixer by its device id, or by the handle mixerOpen gave for it */
static struct mixer *find_mixer(int id) {
	if (id >= 0 && id < MIXER_COUNT) return &mixers[id];
	id -= HANDLE_BASE;
	return id >= 0 && id < MIXER_COUNT && mixers[id].opened ? &mixers[id] : 0;
}

static struct source *find_line(struct mixer *m, int line_id) {
	for (int i = 0; i < m->count; i++) if (m->sources[i].line_id == line_id) return &m->sources[i];
	return 0;
}

int mixerGetNumDevs(void) { return MIXER_COUNT; }

int mixerOpen(int *handle, int id, void *callback, int instance, int flags) {
	if (id < 0 || id >= MIXER_COUNT) return MMSYSERR_BADDEVICEID;
	mixers[id].opened = 1;
	*handle = HANDLE_BASE + id;
	return MMSYSERR_NOERROR;
}

/* MIXERCAPS: szPname[32] at 8, fdwSupport at 40, cDestinations at 44 */
int mixerGetDevCaps(int id, char *caps, int size) {
	struct mixer *m = find_mixer(id);
	if (!m) return MMSYSERR_BADDEVICEID;
	memset(caps, 0, 48);
	strncpy(caps + 8, m->name, 31);
	put_int(caps, 44, 1);
	return MMSYSERR_NOERROR;
}

/* MIXERLINE: dwDestination 4, dwSource 8, dwLineID 12, dwComponentType 24, cChannels 28,
 * cConnections 32, cControls 36, szShortName[16] 40, szName[64] 56; 168 bytes in all */
int mixerGetLineInfo(int handle, char *line, int flags) {
	struct mixer *m = find_mixer(handle);
	int destination = get_int(line, 4), index = get_int(line, 8);
	struct source *s;
	if (!m) return MMSYSERR_INVALHANDLE;
	if (destination != 0) return MIXERR_INVALLINE;
	memset(line + 8, 0, 160);
	put_int(line, 28, 1);
	switch (flags & MIXER_QUERYMASK) {
	case MIXER_GETLINEINFOF_DESTINATION:
		put_int(line, 24, MIXERLINE_COMPONENTTYPE_DST_SPEAKERS);
		put_int(line, 32, m->count);
		strcpy(line + 40, "Speakers");
		strcpy(line + 56, "Speakers");
		return MMSYSERR_NOERROR;
	case MIXER_GETLINEINFOF_SOURCE:
		if (index < 0 || index >= m->count) return MIXERR_INVALLINE;
		s = &m->sources[index];
		put_int(line, 8, index);
		put_int(line, 12, s->line_id);
		put_int(line, 36, s->control_id != 0);
		strncpy(line + 40, s->name, 15);
		strncpy(line + 56, s->name, 63);
		return MMSYSERR_NOERROR;
	}
	return MMSYSERR_INVALFLAG;
}

/* MIXERLINECONTROLS: dwLineID 4, dwControlType 8, pamxctrl 20. MIXERCONTROL: cbStruct 0,
 * dwControlID 4, dwControlType 8, szShortName[16] 20, szName[64] 36, dwMaximum 104; 148 bytes */
int mixerGetLineControls(int handle, char *controls, int flags) {
	struct mixer *m = find_mixer(handle);
	struct source *s;
	char *control;
	if (!m) return MMSYSERR_INVALHANDLE;
	if ((flags & MIXER_QUERYMASK) != MIXER_GETLINECONTROLSF_ONEBYTYPE) return MMSYSERR_INVALFLAG;
	if (!(s = find_line(m, get_int(controls, 4)))) return MIXERR_INVALLINE;
	if (get_int(controls, 8) != MIXERCONTROL_CONTROLTYPE_MUTE || !s->control_id) return MIXERR_INVALCONTROL;
	control = get_ptr(controls, 20);
	memset(control, 0, 148);
	put_int(control, 0, 148);
	put_int(control, 4, s->control_id);
	put_int(control, 8, MIXERCONTROL_CONTROLTYPE_MUTE);
	strcpy(control + 20, "Mute");
	strcpy(control + 36, "Mute");
	put_int(control, 104, 1);
	return MMSYSERR_NOERROR;
}

/* MIXERCONTROLDETAILS: dwControlID 4, paDetails 20, pointing at one MIXERCONTROLDETAILS_BOOLEAN */
static int find_control(int handle, const char *details, struct source **found) {
	struct mixer *m = find_mixer(handle);
	if (!m) return MMSYSERR_INVALHANDLE;
	for (int i = 0; i < m->count; i++) {
		if (m->sources[i].control_id && m->sources[i].control_id == get_int(details, 4)) {
			*found = &m->sources[i];
			return MMSYSERR_NOERROR;
		}
	}
	return MIXERR_INVALCONTROL;
}

int mixerGetControlDetails(int handle, char *details, int flags) {
	struct source *s;
	int error = find_control(handle, details, &s);
	if (!error) put_int(get_ptr(details, 20), 0, s->muted);
	return error;
}

int mixerSetControlDetails(int handle, char *details, int flags) {
	struct source *s;
	int error = find_control(handle, details, &s);
	if (!error) s->muted = get_int(get_ptr(details, 20), 0) != 0;
	return error;
}
