/* Stand-in host setup for running/testing lansalin here, not part of the program: xdg-desktop-portal-wlr 0.7.0 fails ScreenCast Start without a GPU; stubs/hosts.sh builds this LD_PRELOAD shim at start (into DIR/shim.so) so its portal takes the shared-memory path. */
/* LD_PRELOAD shim for xdg-desktop-portal-wlr 0.7.0 (Debian 12) on GPU-less / pixman wlroots.
 *
 * xdpw 0.7.0 src/screencast/screencast.c start_screencast():
 *   if (shm.format == INVALID || (state->screencast_version >= 3 && dmabuf.format == INVALID))
 *       "wlroots: unable to receive a valid format from wlr_screencopy"  -> Start fails (code 2)
 * state->screencast_version is xdpw's *portal impl* interface version (4), not the screencopy
 * version, so with a pixman renderer (no dmabuf) Start always fails (upstream issue #289).
 * This shim intercepts sd_bus_add_object_vtable() for org.freedesktop.impl.portal.ScreenCast,
 * finds the "version" property's offset in the vtable and sets that field of the userdata
 * (struct xdpw_state) to XDPW_SHIM_VERSION (default 2), so the SHM-only path is accepted.
 *
 * build: gcc -shared -fPIC -O2 -o xdpw-shm-shim.so xdpw-shm-shim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* layout of sd_bus_vtable (systemd/sd-bus-vtable.h) */
struct vt {
	uint8_t type : 8;
	uint64_t flags : 56;
	union {
		struct { size_t element_size; uint64_t features; const unsigned *ref; } start;
		struct { const char *member, *signature; void *get, *set; size_t offset; } property;
	} x;
};

int sd_bus_add_object_vtable(void *bus, void **slot, const char *path, const char *interface,
                             const void *vtable, void *userdata) {
	static int (*real)(void *, void **, const char *, const char *, const void *, void *);
	if (!real) real = dlsym(RTLD_NEXT, "sd_bus_add_object_vtable");
	if (interface && strcmp(interface, "org.freedesktop.impl.portal.ScreenCast") == 0 && userdata) {
		const struct vt *v = vtable;
		size_t esz = (v->type == '<' && v->x.start.element_size) ? v->x.start.element_size : sizeof(struct vt);
		for (const char *p = vtable; ((const struct vt *)p)->type != '>'; p += esz) {
			const struct vt *e = (const struct vt *)p;
			if ((e->type == 'P' || e->type == 'W') && e->x.property.member &&
			    strcmp(e->x.property.member, "version") == 0) {
				uint32_t *ver = (uint32_t *)((char *)userdata + e->x.property.offset);
				const char *s = getenv("XDPW_SHIM_VERSION");
				uint32_t nv = s ? (uint32_t)atoi(s) : 2;
				fprintf(stderr, "[xdpw-shm-shim] ScreenCast impl version %u -> %u (allow SHM-only screencopy)\n", *ver, nv);
				*ver = nv;
			}
		}
	}
	return real(bus, slot, path, interface, vtable, userdata);
}
