<?php
// Stand-in for the site's cron: notes its run in the database and in the data folder's logs/cron.log.
require __DIR__ . '/../config.php';
$now = date('Y-m-d H:i:s');
$db = db();
$statement = $db->prepare("REPLACE INTO settings (name, value) VALUES ('last_cron', ?)");
$statement->bind_param('s', $now);
$statement->execute();
file_put_contents(home() . '/logs/cron.log', "$now cron ran\n", FILE_APPEND);
