<?php
// Stand-in for the Zensaren web application's configuration: the data folder, the settings that
// `desktop-setup.php prepare` keeps in conf/desktop.json, and the connection to the app's database.
function home() { return getenv('ZENSAREN_HOME'); }
function settings() { return json_decode((string)@file_get_contents(home() . '/conf/desktop.json'), true) ?: []; }
function db($database = 'zensaren') {
  $s = settings();
  mysqli_report(MYSQLI_REPORT_ERROR | MYSQLI_REPORT_STRICT);
  return new mysqli('127.0.0.1', 'root', $s['db_password'], $database, $s['db_port']);
}
// Answers are "key=value" lines.
function answer(array $values) { foreach ($values as $key => $value) echo "$key=$value\n"; }
