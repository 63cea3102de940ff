#!/usr/bin/env python3
"""Instrument stand-in: a plain stand-in for the networked temperature instrument, not a rebuild
of it. Written from the updater's own callers; run by s5net.sh in the namespace s5inst.

- Modbus TCP on port 502 over a bank of 3000 registers, numbered as ModbusRequest numbers them
  (protocol address + 1). Codes 3, 6 and 16; any other code, or a register past the bank, gets an
  exception response. Each write prints "write <register> <count> <values...>".
- Start values, at the addresses of src/S5Updater/Addresses.resx: the MAC bytes in registers
  40-42, firmware version 1.2 (FWVersion 10, SubVersion 11) and language 1 (Language 20).
- EODisplay (register 21), the display's command/status register, accepts every command, so its
  low four bits, the fault code, read back 0.
- The boot loader: the reboot message on UDP 9 (six 0xAA, then the MAC four times) makes it send a
  BootP request from port 68 to port 67 of the message's sender, take the reply on port 68, read
  the reply's file from the reply's server over TFTP a second later, ACK every block and save the
  firmware to the file named on the command line.

Usage: instrument.py FIRMWARE_OUT
"""
import socket
import socketserver
import struct
import sys
import threading
import time

MAC = bytes([0x00, 0x0B, 0x5A, 0x12, 0x34, 0x56])
EODISPLAY = 21
regs = [0] * 3000
regs[10], regs[11], regs[20] = 1, 2, 1
for i in range(3):
    regs[40 + i] = MAC[2 * i] << 8 | MAC[2 * i + 1]
lock = threading.Lock()


def recv_all(sock, n):
    data = b''
    while len(data) < n:
        part = sock.recv(n - len(data))
        if not part:
            return None
        data += part
    return data


def process(pdu):
    code = pdu[0]
    if code not in (3, 6, 16):
        return bytes([code | 0x80, 1])
    reg = struct.unpack('>H', pdu[1:3])[0] + 1
    count = 1 if code == 6 else struct.unpack('>H', pdu[3:5])[0]
    if reg + count > len(regs):
        return bytes([code | 0x80, 2])
    with lock:
        if code == 3:
            return bytes([3, 2 * count]) + struct.pack('>%dH' % count, *regs[reg:reg + count])
        values = struct.unpack('>%dH' % count, pdu[3:5] if code == 6 else pdu[6:6 + 2 * count])
        for i, value in enumerate(values):
            regs[reg + i] = value & 0xFFF0 if reg + i == EODISPLAY else value
        print('write', reg, count, *values, flush=True)
    return pdu[:5]


class Modbus(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            head = recv_all(self.request, 7)
            if head is None:
                return
            tid, _, length, unit = struct.unpack('>HHHB', head)
            pdu = recv_all(self.request, length - 1)
            if pdu is None:
                return
            reply = process(pdu)
            self.request.sendall(struct.pack('>HHHB', tid, 0, len(reply) + 1, unit) + reply)


def boot(host, out):
    bootp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    bootp.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    bootp.bind(('', 68))
    bootp.settimeout(5)
    request = bytearray(300)
    request[0:3] = b'\x01\x01\x06'
    request[28:34] = MAC
    bootp.sendto(request, (host, 67))
    reply = bootp.recv(300)
    bootp.close()
    server = socket.inet_ntoa(reply[20:24])
    name = reply[108:236].split(b'\0')[0]
    time.sleep(1)
    tftp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    tftp.settimeout(5)
    tftp.sendto(b'\0\1' + name + b'\0octet\0', (server, 69))
    data, block = b'', 1
    while True:
        packet, peer = tftp.recvfrom(516)
        if packet[1] != 3:
            raise IOError('TFTP error')
        if struct.unpack('>H', packet[2:4])[0] == block:
            data += packet[4:]
            block += 1
        tftp.sendto(b'\0\4' + packet[2:4], peer)
        if len(packet) < 516:
            break
    tftp.close()
    with open(out, 'wb') as f:
        f.write(data)
    print('firmware', len(data), 'bytes saved to', out, flush=True)


def bootloader(out):
    wake = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    wake.bind(('', 9))
    while True:
        message, (host, _) = wake.recvfrom(100)
        if message != b'\xaa' * 6 + MAC * 4:
            continue
        print('reboot message from', host, flush=True)
        try:
            boot(host, out)
        except (OSError, IOError) as e:
            print('boot failed:', e, flush=True)
        # Reboot messages sent while it was booting are dropped.
        wake.setblocking(False)
        try:
            while wake.recv(100):
                pass
        except BlockingIOError:
            pass
        wake.setblocking(True)


if __name__ == '__main__':
    threading.Thread(target=bootloader, args=(sys.argv[1],), daemon=True).start()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(('', 502), Modbus).serve_forever()
