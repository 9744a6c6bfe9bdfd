<?php
// Stand-in for the Zensaren web application's desktop setup: only the commands the launcher calls, doing
// their work on the real services. Each answers "key=value" lines, "error=..." and a non-zero exit on failure.
require __DIR__ . '/../config.php';

// The app's own migrations, in order.
const MIGRATIONS = [
  '2024_01_01_create_settings' => 'CREATE TABLE settings (name VARCHAR(100) PRIMARY KEY, value TEXT)',
  '2024_01_02_create_documents' => 'CREATE TABLE documents (id INT AUTO_INCREMENT PRIMARY KEY, title VARCHAR(200) NOT NULL)',
];

function option($name) {
  global $argv;
  foreach ($argv as $a) if (strpos($a, "--$name=") === 0) return substr($a, strlen($name) + 3);
  return null;
}

function prepare() {
  $home = home();
  foreach (['conf', 'logs', 'tmp'] as $dir) if (!is_dir("$home/$dir")) mkdir("$home/$dir", 0777, true);
  $s = settings();
  // Ports and the database password are chosen on the first run and kept.
  if (!$s) {
    $s = ['db_password' => bin2hex(random_bytes(12))];
    foreach (['db_port', 'web_port', 'ws_port'] as $key) {
      $sockets[] = $socket = stream_socket_server('tcp://127.0.0.1:0');
      $s[$key] = (int)substr(strrchr(stream_socket_get_name($socket, false), ':'), 1);
    }
    file_put_contents("$home/conf/desktop.json", json_encode($s));
  }
  $zone = option('zone');
  if (!in_array($zone, timezone_identifiers_list())) $zone = 'UTC';
  $site = dirname(__DIR__) . '/site';
  file_put_contents("$home/conf/my.ini", "[mysqld]\ndatadir=\"$home/mysql\"\nport=$s[db_port]\nbind-address=127.0.0.1\n" .
    "socket=\"$home/tmp/mysqld.sock\"\npid-file=\"$home/tmp/mysqld.pid\"\nlog-error=\"$home/logs/mariadb.err\"\n");
  // Debian's Apache modules stand in for the bundled ones.
  file_put_contents("$home/conf/httpd.conf", "ServerRoot \"/usr/lib/apache2\"\n" .
    "LoadModule mpm_event_module modules/mod_mpm_event.so\nLoadModule authz_core_module modules/mod_authz_core.so\n" .
    "LoadModule dir_module modules/mod_dir.so\n" .
    "LoadModule mime_module modules/mod_mime.so\nTypesConfig /etc/mime.types\n" .
    "Listen 127.0.0.1:$s[web_port]\nServerName 127.0.0.1\nDocumentRoot \"$site\"\nDirectoryIndex index.html\n" .
    "PidFile \"$home/tmp/httpd.pid\"\nDefaultRuntimeDir \"$home/tmp\"\nErrorLog \"$home/logs/apache-error.log\"\n");
  file_put_contents("$home/conf/php.ini", "date.timezone=$zone\nlog_errors=On\nerror_log=\"$home/logs/php-errors.log\"\n");
  answer(['mysql_init_needed' => is_dir("$home/mysql/mysql") ? 0 : 1, 'db_password' => $s['db_password'],
    'db_port' => $s['db_port'], 'web_port' => $s['web_port'], 'ws_port' => $s['ws_port'], 'timezone' => $zone]);
}

// Waits up to a minute for the database that the launcher has just started.
function install() {
  for ($tries = 0; ; $tries++) {
    try { $db = db(null); break; }
    catch (mysqli_sql_exception $e) { if ($tries >= 200) throw $e; usleep(300000); }
  }
  $existing = $db->query("SHOW DATABASES LIKE 'zensaren'")->num_rows > 0;
  if (!$existing) $db->query('CREATE DATABASE zensaren');
  answer(['database' => $existing ? 'existing' : 'created']);
}

// Exit code 3: the database holds a migration this app does not know, so a newer app made it.
function migrate() {
  global $argv;
  $db = db();
  if (in_array('--fresh', $argv)) foreach ($db->query('SHOW TABLES')->fetch_all() as [$table]) $db->query("DROP TABLE `$table`");
  $db->query('CREATE TABLE IF NOT EXISTS migrations (name VARCHAR(100) PRIMARY KEY)');
  $done = array_column($db->query('SELECT name FROM migrations')->fetch_all(), 0);
  if (array_diff($done, array_keys(MIGRATIONS))) { answer(['error' => 'the data was made by a newer Zensaren']); exit(3); }
  $insert = $db->prepare('INSERT INTO migrations (name) VALUES (?)');
  foreach (array_diff(array_keys(MIGRATIONS), $done) as $name) {
    $db->query(MIGRATIONS[$name]);
    $insert->bind_param('s', $name);
    $insert->execute();
  }
  answer(['migrated' => count(MIGRATIONS) - count($done)]);
}

// Writes a zip of the app's database (each table's definition and rows, as JSON) into --to, made when missing.
function backup() {
  $to = option('to');
  if (!$to) throw new Exception('backup needs --to=DIR');
  if (!is_dir($to) && !mkdir($to, 0777, true)) throw new Exception("cannot make $to");
  $db = db();
  $tables = [];
  foreach ($db->query('SHOW TABLES')->fetch_all() as [$table])
    $tables[$table] = ['create' => $db->query("SHOW CREATE TABLE `$table`")->fetch_row()[1],
      'rows' => $db->query("SELECT * FROM `$table`")->fetch_all()];
  $file = "$to/zensaren-backup-" . date('Y-m-d-His') . '.zip';
  $zip = new ZipArchive();
  if ($zip->open($file, ZipArchive::CREATE | ZipArchive::OVERWRITE) !== true
    || !$zip->addFromString('database.json', json_encode($tables)) || !$zip->close()) throw new Exception("cannot write $file");
  answer(['file' => $file]);
}

// Takes the restore request that the app's Backups page writes: answers its file, and removes it.
function take_restore() {
  $request = home() . '/conf/restore-request.json';
  if (!is_file($request)) return;
  $file = json_decode(file_get_contents($request), true)['file'] ?? '';
  unlink($request);
  if ($file !== '') answer(['file' => $file]);
}

// Answers whether the update feed that ZENSAREN_UPDATE_FEED names (a URL or a file of JSON with version, url
// and sha256) offers a version newer than version.log; with no feed set, there is no update.
function check_update() {
  $feed = getenv('ZENSAREN_UPDATE_FEED');
  if (!$feed) { answer(['update' => 0]); return; }
  $offer = json_decode((string)file_get_contents($feed), true);
  if (!isset($offer['version'], $offer['url'], $offer['sha256'])) throw new Exception("the update feed $feed cannot be read");
  if (!version_compare($offer['version'], trim(file_get_contents(dirname(__DIR__) . '/version.log')), '>')) { answer(['update' => 0]); return; }
  answer(['update' => 1, 'version' => $offer['version'], 'url' => $offer['url'], 'sha256' => $offer['sha256']]);
}

try {
  switch ($argv[1] ?? '') {
    case 'prepare': prepare(); break;
    case 'install': install(); break;
    case 'migrate': migrate(); break;
    case 'backup': backup(); break;
    case 'take-restore': take_restore(); break;
    case 'check-update': check_update(); break;
    case 'open': answer(['url' => 'http://127.0.0.1:' . settings()['web_port'] . '/']); break;
    default: throw new Exception('unknown command: ' . ($argv[1] ?? ''));
  }
} catch (Throwable $e) {
  answer(['error' => $e->getMessage()]);
  exit(1);
}
