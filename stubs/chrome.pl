#!/usr/bin/perl
# Stand-in for Chrome, the browser that starts SyvidorTrash as its native-messaging host; Chrome
# itself is not rebuilt here. It does Chrome's part and no more: starts the built exe under mono
# with the extension's origin as its one argument, writes each JSON message given on its own
# command line with Chrome's framing (4-byte length in native byte order, then the UTF-8 body),
# and prints each framed reply as one line of JSON. Exits with the host's exit code.
#   perl stubs/chrome.pl src/bin/Release/net48/syvidor-trash.exe '{"action":"ping"}' ...
use strict;
use warnings;
use IPC::Open2;

my $exe = shift @ARGV or die "usage: $0 EXE JSON...\n";
# the Windows paths that the helper builds have backslashes; Mono reads them as '/' with this
$ENV{MONO_IOMAP} = 'all';
my $pid = open2(my $from, my $to, 'mono', $exe, 'chrome-extension://EXTENSION_ID_1/');
binmode $_ for $from, $to;
$to->autoflush(1);
for my $msg (@ARGV)
{
    # command-line arguments arrive as UTF-8 bytes, so length counts bytes
    print $to pack('L', length $msg), $msg;
    last unless read($from, my $hdr, 4) == 4;
    my $len = unpack('L', $hdr);
    last unless read($from, my $body, $len) == $len;
    print "$body\n";
}
close $to;
waitpid $pid, 0;
exit($? >> 8);
