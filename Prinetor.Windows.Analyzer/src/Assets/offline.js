// Renders the audit statistics (the global "stats") into the #report element.
(function () {
    var html = '<p>Users analyzed: ' + stats.usersAudited + '</p>' +
        '<p>Users with errors: ' + stats.usersWithErrors + '</p>' +
        '<table><tr><th>Attribute</th><th>Users with errors</th></tr>';
    var names = Object.keys(stats.errorsByAttribute).sort();
    for (var i = 0; i < names.length; i++) {
        html += '<tr><td>' + names[i] + '</td><td>' + stats.errorsByAttribute[names[i]] + '</td></tr>';
    }
    document.getElementById('report').innerHTML = html + '</table>';
})();
