// Stand-in for a Yara-Rules rule.
rule url_download { strings: $a = "URLDownloadToFile" condition: $a }
