/*
 * Stand-in for the vendor's USB driver EasyUSB214x.dll, not the driver itself: the two members that
 * src/reader.cs calls for link type 3, carrying the frames over the serial device named by the
 * environment variable EASYUSB214X_PORT (the reader stand-in's pseudo-terminal), in raw mode.
 */
#include <fcntl.h>
#include <poll.h>
#include <stdlib.h>
#include <termios.h>
#include <unistd.h>

static int port = -1;

/* Opens the device anew for each frame, so that a stand-in started later under that name is found. */
static int open_port(void)
{
	const char *name = getenv("EASYUSB214X_PORT");
	struct termios tio;

	if (port >= 0)
		close(port);
	port = name ? open(name, O_RDWR | O_NOCTTY) : -1;
	if (port >= 0 && tcgetattr(port, &tio) == 0)
	{
		cfmakeraw(&tio);
		tcsetattr(port, TCSANOW, &tio);
	}
	return port;
}

/* Writes len bytes of buf; returns how many went, or -1 when the device can't be opened. */
int WriteData214x(int pipenum, unsigned char *buf, int len, int waittime)
{
	if (open_port() < 0)
		return -1;
	return (int)write(port, buf, len);
}

/* Waits up to waittime ms for the first byte, then reads until the bytes stop or len is reached. */
int ReadData214x(int pipenum, unsigned char *buf, int len, int waittime)
{
	struct pollfd poller = { port, POLLIN, 0 };
	int count = 0;
	int got;

	while (count < len && poll(&poller, 1, count == 0 ? waittime : 50) > 0)
	{
		got = (int)read(port, buf + count, len - count);
		if (got <= 0)
			break;
		count += got;
	}
	return count;
}
