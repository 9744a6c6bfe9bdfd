<?php
// Stand-in for the Zensaren web application's restore: `restore.php FILE --yes` puts the database of a
// backup that `desktop-setup.php backup` wrote in place of the current one. It refuses without --yes, and
// fails (exit 1) on a file that is not such a backup before it changes anything.
require __DIR__ . '/../config.php';
try {
  if (!in_array('--yes', $argv)) throw new Exception('restoring replaces all the data: add --yes');
  $zip = new ZipArchive();
  $tables = $zip->open($argv[1] ?? '') === true ? json_decode((string)$zip->getFromName('database.json'), true) : null;
  if (!is_array($tables)) throw new Exception(($argv[1] ?? '') . ' is not a Zensaren backup');
  $db = db();
  foreach ($db->query('SHOW TABLES')->fetch_all() as [$table]) $db->query("DROP TABLE `$table`");
  foreach ($tables as $table => $data) {
    $db->query($data['create']);
    $insert = null;
    foreach ($data['rows'] as $row) {
      $insert = $insert ?: $db->prepare("INSERT INTO `$table` VALUES (" . implode(', ', array_fill(0, count($row), '?')) . ')');
      $insert->bind_param(str_repeat('s', count($row)), ...$row);
      $insert->execute();
    }
  }
  answer(['restored' => count($tables)]);
} catch (Throwable $e) {
  answer(['error' => $e->getMessage()]);
  exit(1);
}
