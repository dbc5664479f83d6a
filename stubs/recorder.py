#!/usr/bin/env python3
"""Stand-in for an Ixritix recorder plugged into USB, for running LandaNex off Windows.

plug:   writes the recorder's WMI instances (serial port, USB disk, partition, volume) into the
        WMI stand-in's inventory, links a pseudo-terminal as COMn in the program's working folder,
        links "<drive>\\" to the drive folder, and answers the serial commands until unplugged.
unplug: stops the plugged recorder, which removes its instances and links.

  stubs/recorder.py plug --drive DIR --email EMAIL|NONE [--com COM7] [--run-dir /tmp/landanex]
  stubs/recorder.py unplug [--run-dir /tmp/landanex]

The drive is a folder of session folders (yyyy-MM-dd_HHmmss) of .bair files. The device's id and
signing key come from the backend stand-in's registry (stubs/registry.json).
"""
import argparse, hashlib, hmac, json, os, select, signal, sys, tty, uuid

HERE = os.path.dirname(os.path.abspath(__file__))
HARDWARE_ID = "VID_0403&PID_0020"   # AppConfig.UsbHardwareIdFragment


def inventory_path(run_dir):
    return os.environ.get("LANDANEX_WMI_INVENTORY") or os.path.join(run_dir, "wmi-inventory.json")


def update_inventory(path, owner, instances=(), associations=()):
    """Replaces this recorder's instances and associations in the inventory, atomically."""
    data = {"instances": [], "associations": []}
    if os.path.exists(path):
        with open(path) as f:
            data = json.load(f)
    for key, added in (("instances", instances), ("associations", associations)):
        data[key] = [x for x in data.get(key, []) if x.get("owner") != owner] + [dict(x, owner=owner) for x in added]
    with open(path + ".tmp", "w") as f:
        json.dump(data, f, indent=1)
    os.replace(path + ".tmp", path)


def recorder_instances(com, drive, device_id):
    container = "{%s}" % uuid.uuid5(uuid.NAMESPACE_OID, "ixritix-" + device_id)
    number = int(com[3:])
    port_id = "USB\\%s&MI_00\\7&%s&0&0000" % (HARDWARE_ID, device_id)
    disk_id = "USBSTOR\\DISK&VEN_BRT&PROD_AUDIO&REV_1.00\\%s&0" % device_id
    physical = "\\\\.\\PHYSICALDRIVE%d" % number
    partition = "Disk #%d, Partition #0" % number
    instances = [
        {"class": "Win32_PnPEntity", "deviceProperties": {"DEVPKEY_Device_ContainerId": container},
         "properties": {"DeviceID": port_id, "PNPDeviceID": port_id, "Name": "USB Serial Device (%s)" % com, "PNPClass": "Ports"}},
        {"class": "Win32_DiskDrive",
         "properties": {"DeviceID": physical, "PNPDeviceID": disk_id, "Model": "BRT AUDIO USB Device", "InterfaceType": "USB"}},
        {"class": "Win32_PnPEntity", "deviceProperties": {"DEVPKEY_Device_ContainerId": container},
         "properties": {"DeviceID": disk_id, "PNPDeviceID": disk_id, "Name": "BRT AUDIO USB Device", "PNPClass": "DiskDrive"}},
        {"class": "Win32_DiskPartition", "properties": {"DeviceID": partition}},
        {"class": "Win32_LogicalDisk", "properties": {"DeviceID": drive, "DriveType": 2, "FileSystem": "FAT32"}},
    ]
    associations = [
        {"class": "Win32_DiskDriveToDiskPartition",
         "ends": ["Win32_DiskDrive.DeviceID='%s'" % physical, "Win32_DiskPartition.DeviceID='%s'" % partition]},
        {"class": "Win32_LogicalDiskToPartition",
         "ends": ["Win32_DiskPartition.DeviceID='%s'" % partition, "Win32_LogicalDisk.DeviceID='%s'" % drive]},
    ]
    return instances, associations


def answer(command, device, email):
    """The recorder's reply to one serial command line."""
    if command == "?":
        return "Ixritix BAIR recorder\r\nFirmware Rev: 2.1.0\r\nSerial #: %s\r\n" % device["id"]
    if command == "GET ID":
        return device["id"] + "\r\n"
    if command.startswith("SET RTC ") and command[8:].lstrip("-").isdigit():
        return "OK\r\n"
    if command.startswith("SIGN ") and len(command) > 5:
        tag = hmac.new(device["key"].encode(), command[5:].encode(), hashlib.sha256).hexdigest()
        return "OK: %s\r\n" % tag
    if command == "GET USER":
        return (email or "NONE") + "\r\n"
    return "ERR unknown command\r\n"


def plug(args):
    with open(os.path.join(HERE, "registry.json")) as f:
        device = json.load(f)["devices"][0]
    run_dir = os.path.abspath(args.run_dir)
    drive = os.path.abspath(args.drive)
    os.makedirs(run_dir, exist_ok=True)
    os.makedirs(drive, exist_ok=True)
    email = None if args.email == "NONE" else args.email

    master, slave = os.openpty()
    tty.setraw(slave)
    com_link = os.path.join(run_dir, args.com)
    drive_link = drive + "\\"
    for link, target in ((com_link, os.ttyname(slave)), (drive_link, drive)):
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(target, link)
    pid_file = os.path.join(run_dir, "recorder.pid")
    with open(pid_file, "w") as f:
        f.write(str(os.getpid()))

    inventory = inventory_path(run_dir)
    owner = "recorder-" + args.com
    update_inventory(inventory, owner, *recorder_instances(args.com, drive, device["id"]))
    print("Recorder %s plugged in: %s -> %s, drive %s, user %s" % (device["id"], args.com, os.ttyname(slave), drive, email or "NONE"), flush=True)

    stop = []
    signal.signal(signal.SIGTERM, lambda *_: stop.append(1))
    signal.signal(signal.SIGINT, lambda *_: stop.append(1))
    pending = b""
    try:
        while not stop:
            try:
                ready, _, _ = select.select([master], [], [], 0.5)
            except InterruptedError:
                continue
            if not ready:
                continue
            try:
                pending += os.read(master, 4096)
            except OSError:
                continue
            *lines, pending = pending.replace(b"\r", b"\n").split(b"\n")
            for line in (l.decode(errors="replace").strip() for l in lines):
                if line:
                    reply = answer(line, device, email)
                    print("<- %s\n-> %s" % (line, reply.strip()), flush=True)
                    os.write(master, reply.encode())
    finally:
        update_inventory(inventory, owner)
        for path in (com_link, drive_link, pid_file):
            if os.path.lexists(path):
                os.remove(path)
        print("Recorder unplugged.", flush=True)


def unplug(args):
    pid_file = os.path.join(os.path.abspath(args.run_dir), "recorder.pid")
    if not os.path.exists(pid_file):
        sys.exit("No recorder is plugged in.")
    with open(pid_file) as f:
        os.kill(int(f.read()), signal.SIGTERM)


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    sub = parser.add_subparsers(dest="action", required=True)
    p = sub.add_parser("plug")
    p.add_argument("--drive", required=True)
    p.add_argument("--email", required=True, help="the user email set on the device, or NONE")
    p.add_argument("--com", default="COM7")
    p.add_argument("--run-dir", default="/tmp/landanex")
    u = sub.add_parser("unplug")
    u.add_argument("--run-dir", default="/tmp/landanex")
    args = parser.parse_args()
    plug(args) if args.action == "plug" else unplug(args)


if __name__ == "__main__":
    main()
