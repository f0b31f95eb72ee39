/* Stand-in for the customer display's serial port (Posiflex PD2800 on a COM port): the display is a pseudo-terminal whose
   other end the test or the example reads, and this library, preloaded into Mono (LD_PRELOAD), lets System.IO.Ports.SerialPort
   open it. Mono sets DTR and RTS on Open with ioctl(TIOCMGET/TIOCMSET), which a pseudo-terminal refuses (ENOTTY); here those
   modem-line calls succeed on it, and every other call goes to the C library's ioctl. Built by Tpv/Tpv.csproj with gcc into
   libserial.so. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long peticion, ...)
{
	static int (*real)(int, unsigned long, ...);
	va_list args;
	va_start(args, peticion);
	void *argumento = va_arg(args, void *);
	va_end(args);
	if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int r = real(fd, peticion, argumento);
	if (r == -1 && errno == ENOTTY && (peticion == TIOCMGET || peticion == TIOCMSET || peticion == TIOCMBIS || peticion == TIOCMBIC)) {
		if (peticion == TIOCMGET) *(int *)argumento = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
		errno = 0;
		return 0;
	}
	return r;
}
