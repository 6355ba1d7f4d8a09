"""Stand-in for the robot (a device) that the back end talks to over a serial link.

Run (socat makes the serial pair; the host opens /tmp/robot-host):
    socat pty,raw,echo=0,link=/tmp/robot-host pty,raw,echo=0,link=/tmp/robot-dev &
    /usr/bin/python3 stubs/Robot/robot.py --type RS|RC|RX [--device /tmp/robot-dev]
        [--release N] [--test N] [--api N] [--mainboard-version N] [--model N]
        [--robot-serial S] [--mainboard-serial S] [--configuration N]
SIGTERM or SIGINT ends it.

Remote access relay (HTTP on 127.0.0.1:--relay-port, default 8091) to the same robot:
    POST /open (form serial, station, session) -> session id; the serial must be the robot's
    POST /send?session=ID (body: request frames); GET /pull?session=ID&wait=MS -> reply frames
    POST /close?session=ID

Frame (both directions):
    0x7E | id | 0 request, 1 reply | 0 | length N (16-bit LE) | payload (N) | checksum
    checksum = sum of all preceding bytes mod 256. Payload = 32-bit signed LE values
    unless noted. A reply has the request's id; unknown ids, bad frames, unknown
    parameter/string ids and too few request values get no reply.

Messages (id name: request -> reply):
    0  configuration          ()                        -> (type, release, test, api, mainboard version)
    1  dummy                  ()                        -> ()
    2  telemetry              ()                        -> 19 values (see TELEMETRY)
    3  analog_data            ()                        -> 5 values (see ANALOG)
    4  eeprom_param_get       (id)                      -> (id, value)
    5  eeprom_param_set       (id, value)               -> (id, stored value)
    6  eeprom_params_get      (first, last)             -> (count, values of existing ids)
    7  eeprom_default_params_get  (first, last)         -> (count, default values)
    8  miscellaneous          (type, ...)               -> type 0: (max param id, max string id); 1, 2: (bluetooth up 0/1)
    9  eeprom_string_get      (id)                      -> (id, ASCII bytes)
    10 eeprom_string_set      (id, ASCII bytes)         -> (id)
    11 bit                    (test type, test id, duration, inputs...) -> 16-bit words, see BIT
    12 debug_misc_bitmap_set  (bitmap, second)          -> (bitmap)   stored in parameter 1
    13 debug_misc_bitmap_get  (v)                       -> (bitmap)
    14 connector_keep_alive   (v)                       -> ()
    15 reset_sleep_counter    (v)                       -> ()
    16 date_time_set          (y, mo, d, h, mi, s)      -> ()
    17 fake_button_press      (index)                   -> ()
    18 mow_motors             (time, lpwm, rpwm, ldir, rdir) -> ()
    19 drive_motors           (ldir, rdir, lpwm, rpwm)  -> ()
    20 factory_default        (type)                    -> ()   type 0 restores the parameters but 0 (and RX 5)
    21 reset                  ()                        -> ()   then deaf for 300 ms; bluetooth up 0.5 s after boot
    22 final_test_enable      ()                        -> ()
    23 automatic_operation    (values...)               -> ()
    24 operation_log_get      ()                        -> (count, count x (time, event code, value))
    25 battery_run_time_log_get  ()                     -> (count, count x (time, run minutes, charge cycles))
    26 operation_log_erase    ()                        -> ()
    27 battery_run_time_log_erase  ()                   -> ()
    28 lawn_options_get       ()                        -> (count, count x (option id, value))  info, then alternative
    29 lawn_options_info_get  ()                        -> (area, mowing height, edge cut, working days)
    30 lawn_options_info_set  (area, height, edge, days) -> stored info
    31 lawn_options_alternative_info_get  ()            -> (enabled, mowing height, working days)
    32 lawn_options_alternative_info_set  (enabled, height, days) -> stored alternative info
    33+ are reserved: no reply.

BIT (message 11): the reply is 16-bit LE words. From configuration 3 on (--configuration,
default 3): status, count N of the words that follow, number of inputs, errors high, errors
low, warnings high, warnings low, the inputs, the outputs. Below 3: the status word alone.
The first value after the test id is the test duration in seconds; the inputs are the values
after it, echoed as received. Status = low word of the errors; an unknown test gets no reply.
    1 drive motors (left speed, right speed in %) -> (left current, right current, wheel speed)
      current = 10 x speed; wheel speed = mean of the speeds limited to parameter 3 (max speed).
      errors: bit 0/1 left/right over current (speed > 100), bit 3 a speed out of 0..100.
    2 mow motor (speed in rpm) -> (current = speed / 10, speed limited to 0..4000)
      errors: bit 0 over current (current > 350), bit 1 stalled (speed <= 0),
      bit 3 speed out of 1000..4000.
    warnings (both): bit 0 a speed above the limit the robot keeps (parameter 3, 4000 rpm),
    bit 1 duration out of 1..60 s.
"""
import argparse
import datetime
import http.server
import threading
import urllib.parse
import os
import select
import signal
import struct
import sys
import termios
import time
import tty

START = 0x7E
COUNTS_CONFIGURATION = 3  # from this configuration on the BIT reply carries counts and values
MOW_MAX_SPEED = 4000
MAX_PAYLOAD = 4096
REBOOT_SECONDS = 0.3

TYPES = {  # name: robot type, release, test, api, mainboard version, model, parameter 5 default
    "RS": dict(robot_type=1, release=3, test=7, api=2, mainboard_version=0, model=0, param5=0),
    "RC": dict(robot_type=2, release=4, test=2, api=3, mainboard_version=21, model=0, param5=0),
    "RX": dict(robot_type=3, release=6, test=1, api=4, mainboard_version=31, model=1, param5=10),
}
TELEMETRY = ("battery_voltage drive_left_pwm drive_right_pwm drive_left_direction robot_model "
             "software_version_test_id drive_right_direction mow_left_pwm mow_right_pwm "
             "mow_left_direction mow_right_direction mow_time robot_date robot_time last_button "
             "automatic_operation final_test_enable sleep_counter keep_alive_count").split()
ANALOG = "battery_current drive_left_current drive_right_current mow_current temperature".split()


def signed32(value):
    value &= 0xFFFFFFFF
    return value - (1 << 32) if value & 0x80000000 else value


def pack(values):
    return b"".join(struct.pack("<i", signed32(v)) for v in values)


def unpack(payload):
    return [struct.unpack_from("<i", payload, i)[0] for i in range(0, len(payload) - 3, 4)]


def frame(msg_id, direction, payload):
    head = bytes([START, msg_id, direction, 0]) + struct.pack("<H", len(payload)) + payload
    return head + bytes([sum(head) & 0xFF])


def split_frames(buf):
    """Take every whole frame out of buf (a bytearray), resyncing on junk: yield (id, direction, payload)."""
    while True:
        start = buf.find(START)
        if start < 0:
            buf.clear()
            return
        del buf[:start]
        if len(buf) < 6:
            return
        length = buf[4] | buf[5] << 8
        if length > MAX_PAYLOAD:
            del buf[0]  # cannot be a real frame: look for the next start byte
            continue
        if len(buf) < 7 + length:
            return
        if sum(buf[:6 + length]) & 0xFF != buf[6 + length]:
            del buf[0]
            continue
        msg_id, direction, payload = buf[1], buf[2], bytes(buf[6:6 + length])
        del buf[:7 + length]
        yield msg_id, direction, payload


class Robot:
    def __init__(self, kind, cfg, strings):
        self.kind, self.cfg = kind, cfg
        version = (cfg["release"] << 16) | cfg["test"]
        self.defaults = {0: version, 1: 0, 2: 40, 3: 100, 4: 60, 5: cfg["param5"]}
        self.params = {**self.defaults, 2: 45, 3: 90, 4: 30}
        self.strings = dict(strings)
        self.clock_offset = datetime.timedelta(0)
        self.keep_alive_count = 0
        self.last_button = -1
        self.mow_time = 0
        self.reboot_pending = False
        now = int(time.time())  # logs: time is Unix time; events 1 mowing start (height), 2 mowing end (minutes), 3 power on (release)
        self.operation_log = [[now - 7200, 1, self.params[2]], [now - 3600, 2, 60], [now - 60, 3, cfg["release"]]]
        self.battery_log = [[now - 93600, 95, 41], [now - 3600, 60, 42]]
        self.lawn_info = [250, self.params[2], 1, 0b0111110]  # area m2, mowing height mm, edge cut, days (bit 0 Sunday)
        self.lawn_alternative = [0, 35, 0b1000001]  # enabled, mowing height mm, days
        self.boot()
        # message id -> (handler, minimum number of request values)
        self.handlers = {
            0: (self.configuration, 0), 1: (self.dummy, 0), 2: (self.telemetry, 0),
            3: (self.analog_data, 0), 4: (self.param_get, 1), 5: (self.param_set, 2),
            6: (self.params_get, 2), 7: (self.default_params_get, 2), 8: (self.miscellaneous, 1),
            9: (self.string_get, 1), 10: (self.string_set, 1), 11: (self.bit, 2), 12: (self.bitmap_set, 1),
            13: (self.bitmap_get, 0), 14: (self.keep_alive, 0), 15: (self.reset_sleep_counter, 0),
            16: (self.date_time_set, 6), 17: (self.button_press, 1), 18: (self.mow_motors, 5),
            19: (self.drive_motors, 4), 20: (self.factory_default, 1), 21: (self.reset, 0),
            22: (self.final_test_enable, 0), 23: (self.automatic_operation, 0),
            24: (self.operation_log_get, 0), 25: (self.battery_log_get, 0), 26: (self.operation_log_erase, 0),
            27: (self.battery_log_erase, 0), 28: (self.lawn_options_get, 0), 29: (self.lawn_info_get, 0),
            30: (self.lawn_info_set, 4), 31: (self.lawn_alternative_get, 0), 32: (self.lawn_alternative_set, 3),
        }

    def boot(self):
        self.drive = dict(left_pwm=0, right_pwm=0, left_direction=0, right_direction=0)
        self.mow = dict(left_pwm=0, right_pwm=0, left_direction=0, right_direction=0)
        self.automatic = 0
        self.final_test = 0
        self.sleep_start = self.boot_time = time.monotonic()

    def handle(self, msg_id, payload):
        """Return the reply payload, or None when the robot stays silent."""
        handler, min_values = self.handlers.get(msg_id, (None, 0))
        values = unpack(payload)
        if handler is None or len(values) < min_values:
            return None
        reply = handler(values, payload)
        return pack(reply) if isinstance(reply, list) else reply

    # --- derived state -------------------------------------------------------
    def clock(self):
        return datetime.datetime.now() + self.clock_offset

    def currents(self):
        drive = 10 * (self.drive["left_pwm"] + self.drive["right_pwm"])
        mow = 20 * (self.mow["left_pwm"] + self.mow["right_pwm"])
        return drive, mow

    # --- handlers: (values, raw payload) -> list of values, bytes, or None ----
    def configuration(self, v, raw):
        c = self.cfg
        return [c["robot_type"], c["release"], c["test"], c["api"], c["mainboard_version"]]

    def dummy(self, v, raw):
        return []

    def telemetry(self, v, raw):
        d, m, now = self.drive, self.mow, self.clock()
        pwm_sum = d["left_pwm"] + d["right_pwm"] + m["left_pwm"] + m["right_pwm"]
        return [25200 - 5 * pwm_sum, d["left_pwm"], d["right_pwm"], d["left_direction"],
                self.cfg["model"] if self.kind == "RX" else 0, self.cfg["test"],
                d["right_direction"], m["left_pwm"], m["right_pwm"], m["left_direction"],
                m["right_direction"], self.mow_time, int(now.strftime("%Y%m%d")),
                int(now.strftime("%H%M%S")), self.last_button, self.automatic, self.final_test,
                int(time.monotonic() - self.sleep_start), self.keep_alive_count]

    def analog_data(self, v, raw):
        drive, mow = self.currents()
        battery = drive + mow
        return [battery, 10 * self.drive["left_pwm"], 10 * self.drive["right_pwm"], mow,
                250 + battery // 100]

    def param_get(self, v, raw):
        return [v[0], self.params[v[0]]] if v[0] in self.params else None

    def param_set(self, v, raw):
        if v[0] not in self.params:
            return None
        self.params[v[0]] = v[1] & 0xFFFFFFFF
        return [v[0], self.params[v[0]]]

    def _param_range(self, table, first, last):
        found = [table[i] for i in range(first, last + 1) if i in table]
        return [len(found)] + found

    def params_get(self, v, raw):
        return self._param_range(self.params, v[0], v[1])

    def default_params_get(self, v, raw):
        return self._param_range(self.defaults, v[0], v[1])

    def miscellaneous(self, v, raw):
        if v[0] == 0:  # eeprom_param_id_number
            return [max(self.params), max(self.strings)]
        if v[0] in (1, 2):  # bluetooth mainboard serial number / device name: is the bluetooth link up
            return [1 if time.monotonic() - self.boot_time >= 0.5 else 0]
        return None

    def string_get(self, v, raw):
        return pack([v[0]]) + self.strings[v[0]] if v[0] in self.strings else None

    def string_set(self, v, raw):
        if v[0] not in self.strings:
            return None
        self.strings[v[0]] = bytes(raw[4:])
        return [v[0]]

    def bit(self, v, raw):
        test = {1: self.bit_drive_motors, 2: self.bit_mow_motor}.get(v[1])
        if test is None:
            return None
        duration, inputs = (v[2], v[3:]) if len(v) > 2 else (0, [])
        outputs, errors, warnings = test(inputs)
        warnings |= (not 1 <= duration <= 60) << 1
        words = [errors & 0xFFFF]
        if self.cfg["configuration"] >= COUNTS_CONFIGURATION:
            body = [len(inputs), errors >> 16, errors, warnings >> 16, warnings] + inputs + outputs
            words += [len(body)] + body
        return b"".join(struct.pack("<H", w & 0xFFFF) for w in words)

    def bit_drive_motors(self, inputs):
        speeds = (inputs + [0, 0])[:2]
        limited = [max(0, min(s, self.params[3])) for s in speeds]
        errors = (speeds[0] > 100) | (speeds[1] > 100) << 1 | any(not 0 <= s <= 100 for s in speeds) << 3
        warnings = int(any(s > self.params[3] for s in speeds))
        return [10 * abs(s) for s in speeds] + [sum(limited) // 2], errors, warnings

    def bit_mow_motor(self, inputs):
        speed = (inputs + [0])[0]
        current = max(0, speed) // 10
        errors = (current > 350) | (speed <= 0) << 1 | (not 1000 <= speed <= MOW_MAX_SPEED) << 3
        return [current, max(0, min(speed, MOW_MAX_SPEED))], errors, int(speed > MOW_MAX_SPEED)

    def bitmap_set(self, v, raw):
        self.params[1] = v[0] & 0xFFFFFFFF
        return [self.params[1]]

    def bitmap_get(self, v, raw):
        return [self.params[1]]

    def keep_alive(self, v, raw):
        self.keep_alive_count += 1
        return []

    def reset_sleep_counter(self, v, raw):
        self.sleep_start = time.monotonic()
        return []

    def date_time_set(self, v, raw):
        try:
            target = datetime.datetime(*v[:6])
        except ValueError:
            return None  # not a valid date: the robot ignores it
        self.clock_offset = target - datetime.datetime.now()
        return []

    def button_press(self, v, raw):
        self.last_button = v[0]
        return []

    def mow_motors(self, v, raw):
        self.mow_time = v[0]
        self.mow.update(left_pwm=v[1], right_pwm=v[2], left_direction=v[3], right_direction=v[4])
        return []

    def drive_motors(self, v, raw):
        self.drive.update(left_direction=v[0], right_direction=v[1], left_pwm=v[2], right_pwm=v[3])
        return []

    def factory_default(self, v, raw):
        if v[0] == 0:  # mainboard: the identity (software version, RX model id) stays
            kept = (0, 5) if self.kind == "RX" else (0,)
            self.params = {i: self.params[i] if i in kept else value for i, value in self.defaults.items()}
        return []

    def reset(self, v, raw):
        self.reboot_pending = True
        return []

    def final_test_enable(self, v, raw):
        self.final_test = 1
        return []

    def automatic_operation(self, v, raw):
        self.automatic = v[0] if v else 0
        return []

    @staticmethod
    def _rows(rows):
        return [len(rows)] + [value for row in rows for value in row]

    def operation_log_get(self, v, raw):
        return self._rows(self.operation_log)

    def battery_log_get(self, v, raw):
        return self._rows(self.battery_log)

    def operation_log_erase(self, v, raw):
        self.operation_log = []
        return []

    def battery_log_erase(self, v, raw):
        self.battery_log = []
        return []

    def lawn_options_get(self, v, raw):
        return self._rows(list(enumerate(self.lawn_info + self.lawn_alternative)))

    def lawn_info_get(self, v, raw):
        return list(self.lawn_info)

    def lawn_info_set(self, v, raw):
        self.lawn_info = v[:4]
        return list(self.lawn_info)

    def lawn_alternative_get(self, v, raw):
        return list(self.lawn_alternative)

    def lawn_alternative_set(self, v, raw):
        self.lawn_alternative = v[:3]
        return list(self.lawn_alternative)


class Link:
    """Raw serial link: reads frames (with resync) and writes replies."""

    def __init__(self, device):
        self.fd = os.open(device, os.O_RDWR | os.O_NOCTTY)
        self.saved = termios.tcgetattr(self.fd)
        tty.setraw(self.fd)
        self.buf = bytearray()

    def close(self):
        termios.tcsetattr(self.fd, termios.TCSANOW, self.saved)
        os.close(self.fd)

    def read_some(self, timeout):
        if select.select([self.fd], [], [], timeout)[0]:
            return os.read(self.fd, 4096)
        return b""

    def frames(self):
        """Yield (id, payload) of every valid request frame, forever."""
        while True:
            self.buf += self.read_some(0.5)
            for msg_id, direction, payload in split_frames(self.buf):
                if direction == 0:
                    yield msg_id, payload

    def send(self, msg_id, payload):
        os.write(self.fd, frame(msg_id, 1, payload))
        termios.tcdrain(self.fd)

    def go_deaf(self, seconds):
        """Drop everything that arrives for a while, as a rebooting device would."""
        deadline = time.monotonic() + seconds
        while (left := deadline - time.monotonic()) > 0:
            self.read_some(left)
        termios.tcflush(self.fd, termios.TCIFLUSH)
        self.buf.clear()


class Relay(http.server.ThreadingHTTPServer):
    """Remote access relay: sessions of a station with the robot, frames in, replies pulled."""

    def __init__(self, port, robot, lock):
        self.robot, self.lock = robot, lock
        self.sessions = {}  # session id -> bytearray of replies not pulled yet
        self.deaf_until = 0.0
        self.new_data = threading.Condition()
        super().__init__(("127.0.0.1", port), RelayHandler)

    def serve(self, session, data):
        for msg_id, direction, payload in split_frames(bytearray(data)):
            if direction != 0 or time.monotonic() < self.deaf_until:
                continue
            with self.lock:
                reply = self.robot.handle(msg_id, payload)
                if self.robot.reboot_pending:
                    self.robot.reboot_pending = False
                    self.robot.boot()
                    self.deaf_until = time.monotonic() + REBOOT_SECONDS
            if reply is not None:
                with self.new_data:
                    session += frame(msg_id, 1, reply)
                    self.new_data.notify_all()


class RelayHandler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body=b""):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        self.route(self.rfile.read(int(self.headers.get("Content-Length", 0))))

    def do_GET(self):
        self.route(b"")

    def route(self, body):
        url = urllib.parse.urlparse(self.path)
        query = {k: v[-1] for k, v in urllib.parse.parse_qs(url.query).items()}
        relay, name = self.server, url.path.strip("/")
        if name == "open":
            form = {k: v[-1] for k, v in urllib.parse.parse_qs(body.decode()).items()}
            if form.get("serial", "").encode() != relay.robot.strings[1]:
                return self.answer(404, b"robot not found")
            session_id = int(form.get("session", "0") or 0)
            if session_id not in relay.sessions:
                session_id = max(relay.sessions, default=1000) + 1
                relay.sessions[session_id] = bytearray()
            return self.answer(200, str(session_id).encode())
        session = relay.sessions.get(int(query.get("session", "0") or 0))
        if session is None:
            return self.answer(404, b"unknown session")
        if name == "send":
            relay.serve(session, body)
            return self.answer(200)
        if name == "pull":
            with relay.new_data:
                relay.new_data.wait_for(lambda: session, int(query.get("wait", "0")) / 1000)
                data = bytes(session)
                session.clear()
            return self.answer(200, data)
        if name == "close":
            relay.sessions.pop(int(query["session"]))
            return self.answer(200)
        self.answer(404)

    def log_message(self, *args):
        pass


def parse_args():
    p = argparse.ArgumentParser(description="Simulated robot on a serial link.")
    p.add_argument("--type", required=True, choices=sorted(TYPES))
    p.add_argument("--device", default="/tmp/robot-dev")
    for name in ("release", "test", "api", "mainboard-version", "model"):
        p.add_argument("--" + name, type=int)
    p.add_argument("--robot-serial")
    p.add_argument("--mainboard-serial")
    p.add_argument("--relay-port", type=int, default=8091)
    p.add_argument("--configuration", type=int, default=COUNTS_CONFIGURATION)
    return p.parse_args()


def main():
    args = parse_args()
    cfg = dict(TYPES[args.type])
    for key in ("release", "test", "api", "mainboard_version", "model"):
        if getattr(args, key) is not None:
            cfg[key] = getattr(args, key)
    cfg["configuration"] = args.configuration
    strings = {0: f"MB-{args.type}-A", 1: args.robot_serial or f"{args.type}-000123",
               2: args.mainboard_serial or "MB-000777", 3: "Garden"}
    robot = Robot(args.type, cfg, {k: s.encode("ascii") for k, s in strings.items()})
    for sig in (signal.SIGTERM, signal.SIGINT):  # explicit: a background job may inherit SIGINT ignored
        signal.signal(sig, lambda *_: sys.exit(0))
    lock = threading.Lock()
    relay = Relay(args.relay_port, robot, lock)
    threading.Thread(target=relay.serve_forever, daemon=True).start()
    link = Link(args.device)
    print(f"robot stand-in: type {args.type} on {args.device}", file=sys.stderr, flush=True)
    try:
        for msg_id, payload in link.frames():
            with lock:
                reply = robot.handle(msg_id, payload)
                rebooting, robot.reboot_pending = robot.reboot_pending, False
            if reply is not None:
                link.send(msg_id, reply)
            if rebooting:
                robot.boot()
                link.go_deaf(REBOOT_SECONDS)
    finally:
        link.close()


if __name__ == "__main__":
    main()
