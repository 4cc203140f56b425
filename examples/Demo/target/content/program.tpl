<prog_call>%instance_name%();</prog_call>
