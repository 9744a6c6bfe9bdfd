<?php
// Stand-in for the app's realtime server: `websocket.php start` listens on the realtime port until it is
// ended, and greets each connection.
require __DIR__ . '/../config.php';
if (($argv[1] ?? '') !== 'start') exit(1);
$server = stream_socket_server('tcp://127.0.0.1:' . settings()['ws_port'], $code, $message) or exit(1);
while (true) {
  if ($client = @stream_socket_accept($server, -1)) { fwrite($client, "zensaren realtime\n"); fclose($client); }
}
