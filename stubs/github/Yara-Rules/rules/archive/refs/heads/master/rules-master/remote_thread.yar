// Stand-in for a Yara-Rules rule.
rule remote_thread { strings: $a = "CreateRemoteThread" condition: $a }
